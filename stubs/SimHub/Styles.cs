// Stand-in for the host's WPF styles (SimHub.Plugins.Styles, WoteverCommon.WPF.Styles) and its
// controls editor (SimHub.Plugins.UI): the host's own styled controls, here the plain WPF controls
// they derive from. Only the members the plug-in's settings page calls.
using System.Windows.Controls;

namespace SimHub.Plugins.Styles
{
    /// <summary>The host's secondary (outlined) button.</summary>
    public class SHButtonSecondary : Button { }

    /// <summary>The host's on/off switch: a check box.</summary>
    public class SHToggleCheckbox : CheckBox { }

    /// <summary>The host's titled settings section: the title above the content.</summary>
    public class SHSection : HeaderedContentControl
    {
        public string Title { get => Header as string; set => Header = value; }
        public bool ShowSeparator { get; set; }
    }
}

namespace SimHub.Plugins.UI
{
    /// <summary>The host's editor that binds a controller button to a plug-in action.</summary>
    public class ControlsEditor : UserControl
    {
        /// <summary>The full name of the action the editor binds (plug-in class and action name).</summary>
        public string ActionName { get; set; }
    }
}
