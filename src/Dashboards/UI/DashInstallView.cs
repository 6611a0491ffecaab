/*
 * Builds the install card of the dashboards page from a DashPageSnapshot and sends both install
 * actions to the DashboardsService through Act. Draw rebuilds the card from nothing each time it
 * runs. It shows a heading, the install line, either the busy text or the last result, and a
 * restart notice when there is one. Both buttons are disabled while the snapshot reports busy, so
 * this card cannot start a second install while one is running. The main button installs with a
 * null source; the folder button passes the folder the user picks as a FolderSource.
 */
using System.Windows;
using System.Windows.Controls;
using RendaTro.Dashboards;

namespace RendaTro.Dashboards.UI
{
    /// <summary>
    /// The install section of the dashboards page. It installs or repairs the bundled
    /// dashboards, from the download or from a folder the user picks.
    /// </summary>
    internal sealed class DashInstallView : DashViewBase
    {
        public DashInstallView(DashboardsService service) : base(service)
        {
            Margin = new Thickness(4, 2, 4, 8);
        }

        protected override void Draw(DashPageSnapshot snap)
        {
            // Clearing first makes each Draw replace the card rather than add another one below
            // it.
            Children.Clear();

            var body = new StackPanel();
            body.Children.Add(Text(
                snap.Installed ? "Your dashboards are installed." : "Install the dashboards",
                null, 18, "RafText", FontWeights.Medium));
            var intro = Text(
                "They come with BrilaZo and go into SimHub's own dashboard list, where " +
                "Dash Studio shows them too. Installing again never touches your other " +
                "dashboards, and anything replaced is backed up first.",
                "RafFieldDesc");
            intro.Margin = new Thickness(0, 4, 0, 8);
            body.Children.Add(intro);

            body.Children.Add(Text(snap.InstallLine, "RafFieldDesc", 0, "RafText"));
            if (snap.Busy != null || snap.ResultLine != null)
            {
                // Busy text wins over the result line, and only busy text gets the accent style; a
                // result line uses the default style.
                body.Children.Add(Text(snap.Busy ?? snap.ResultLine, "RafFieldDesc", 0,
                    snap.Busy != null ? "RafAccent" : null));
            }
            if (snap.RestartLine != null)
            {
                body.Children.Add(Text(snap.RestartLine, "RafFieldDesc", 0, "RafAccent"));
            }

            var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // A null source is the plain install; PickFolder below passes a FolderSource instead.
            var install = Primary(snap.InstallButton, () => Act(() => Service.InstallAsync(null)));
            install.IsEnabled = snap.Busy == null;
            row.Children.Add(install);
            // A folder you already downloaded instead of from the site.
            var byFolder = Secondary("Install from a folder…", PickFolder);
            byFolder.IsEnabled = snap.Busy == null;
            row.Children.Add(byFolder);
            body.Children.Add(row);

            Children.Add(Card(Section("INSTALL & UPDATES", body)));
        }

        private void PickFolder()
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Pick the Dashboards folder from the BrilaZo download " +
                              "(it holds catalog.json).",
                ShowNewFolderButton = false,
            })
            {
                // Cancelling or closing the dialog changes nothing, and the using block disposes
                // the dialog on both paths.
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                var dir = dialog.SelectedPath;
                Act(() => Service.InstallAsync(new FolderSource(dir)));
            }
        }
    }
}
