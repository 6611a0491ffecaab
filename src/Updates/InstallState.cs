/*
 * Holds one immutable install snapshot for the page: stage, version, percent and message. Busy is
 * derived from the stage and is true only for Downloading and Checking.
 */
namespace RendaTro.Updates
{
    /// <summary>
    /// The install state the page shows: stage, version, progress and message.
    /// </summary>
    internal sealed class InstallState
    {
        public InstallState(InstallStage stage, string version, int percent, string message)
        {
            Stage = stage;
            Version = version;
            Percent = percent;
            Message = message;
        }

        public InstallStage Stage { get; }
        public string Version { get; }
        public int Percent { get; }
        public string Message { get; }
        public bool Busy => Stage == InstallStage.Downloading || Stage == InstallStage.Checking;
    }
}
