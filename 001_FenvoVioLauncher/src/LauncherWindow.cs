/*
 * Runs the launcher's update-then-launch flow in a Windows Forms window. When the window is shown,
 * or Retry is clicked, CheckRelease opens the stream from engine.Lock and reads the installed
 * manifest. It then fetches the remote manifest, decides whether an update is needed and checks
 * disk space. If so, it downloads the package into a staging folder with progress, installs it on
 * a worker thread, and finally calls LaunchInstalled. LaunchInstalled starts the game, hides the
 * window until the game exits, then closes it. The busy flag keeps the two flows from overlapping,
 * and one CancellationTokenSource, shared by the Close button and window closing, stops work in
 * flight.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace FenvoVio.Launcher {
    internal sealed class LauncherWindow : Form {
        private readonly Label status = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button retry = new Button();
        private readonly Button installed = new Button();
        private readonly Button cancel = new Button();
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly UpdateEngine engine;
        /// <summary>
        /// Opened on the first check and kept until FormClosed disposes it. "Launch installed" is
        /// enabled only while it is held.
        /// </summary>
        private FileStream hold;
        /// <summary>
        /// True while either flow runs. Both flows return at once while it is set, and closing
        /// while it is set becomes a cancellation instead.
        /// </summary>
        private bool busy;
        public LauncherWindow(UpdateEngine value) {
            engine = value;
            Text = "FenvoVio";
            ClientSize = new Size(520, 230);
            MinimumSize = new Size(440, 260);
            Icon = Icon.ExtractAssociatedIcon(typeof(LauncherWindow).Assembly.Location);
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            BackColor = Color.FromArgb(13, 30, 39);
            ForeColor = Color.FromArgb(242, 214, 153);
            Font = new Font("Segoe UI", 10);
            var title = new Label { Text = "FENVOVIO", Font = new Font("Segoe UI", 22, FontStyle.Bold), AutoSize = true, Location = new Point(22, 18) };
            status.SetBounds(24, 76, 470, 65);
            status.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            progress.SetBounds(24, 148, 470, 18);
            progress.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            retry.Text = "Retry";
            retry.SetBounds(24, 183, 90, 30);
            retry.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            installed.Text = "Launch installed";
            installed.SetBounds(128, 183, 154, 30);
            installed.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            cancel.Text = "Close";
            cancel.SetBounds(396, 183, 98, 30);
            cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            foreach (var button in new[] { retry, installed, cancel }) { button.UseVisualStyleBackColor = false; button.BackColor = Color.FromArgb(31, 56, 66); button.ForeColor = ForeColor; }
            Controls.AddRange(new Control[] { title, status, progress, retry, installed, cancel });
            retry.Click += async delegate { await CheckRelease(); };
            installed.Click += async delegate { await LaunchInstalled(); };
            // Always signals cancellation, but closes directly only when idle. Otherwise
            // CheckRelease's finally block closes the window after cleanup.
            cancel.Click += delegate { cancellation.Cancel(); if (!busy) Close(); };
            Shown += async delegate { await CheckRelease(); };
            // Refusing the close here lets the running step stop at the token. CheckRelease then
            // calls Close again once busy is cleared.
            FormClosing += (sender, args) => { if (busy) { cancellation.Cancel(); args.Cancel = true; status.Text = "Finishing safely…"; } };
            FormClosed += delegate { if (hold != null) hold.Dispose(); cancellation.Dispose(); };
        }
        private async Task CheckRelease() {
            if (busy) return;
            busy = true; retry.Enabled = installed.Enabled = false; progress.Value = 0; string download = null;
            try {
                if (hold == null) hold = engine.Lock();
                status.Text = "Checking for updates…";
                ReleaseManifest local = await Task.Run(() => engine.Installed());
                using (var releaseClient = new ReleaseClient(ReleaseConnection.WebsiteOrigin)) {
                    ReleaseManifest latest = await releaseClient.Manifest(cancellation.Token);
                    // Only manifest API version 1 is understood; any other value stops the update.
                    if (latest.ApiVersion != ReleaseConnection.ApiVersion) throw new ReleaseError("Please download the current installer from the official website.");
                    // An installed version newer than the published one is never downgraded.
                    if (local != null && ReleaseManifest.CompareVersion(local.Version, latest.Version) > 0) throw new ReleaseError("Updates are temporarily unavailable for this installation. Please try again later.");
                    // Equal versions skip the download and go to the payload comparison instead.
                    bool update = local == null || ReleaseManifest.CompareVersion(local.Version, latest.Version) < 0;
                    if (update) {
                        DriveInfo drive = new DriveInfo(Path.GetPathRoot(engine.Root));
                        // The requirement is the package plus the unpacked size plus a 32 MiB
                        // margin. For example, a 100 MiB package unpacking to 300 MiB needs 432
                        // MiB free. An overflowing sum throws OverflowException, which the generic
                        // catch reports.
                        if (drive.AvailableFreeSpace < checked(latest.Package.Bytes + latest.UncompressedBytes + (32L << 20))) throw new ReleaseError("There is not enough free space for this update. Your installed game was kept.");
                        // The path goes through NoLinks before the directory is created.
                        string staging = UpdateEngine.NativePath(Path.Combine(engine.Root, "staging")); UpdateEngine.NoLinks(staging); Directory.CreateDirectory(staging);
                        // A random GUID name gives every attempt its own download file.
                        download = Path.Combine(staging, "download-" + Guid.NewGuid().ToString("N") + ".zip");
                        status.Text = "Downloading version " + latest.Version + "…";
                        await releaseClient.Download(latest.Package, download, value => progress.Value = value, cancellation.Token);
                        status.Text = "Verifying and installing the update…";
                        await Task.Run(() => engine.Install(latest, download, cancellation.Token));
                    } else if (!UpdateEngine.SamePayload(local, latest)) throw new ReleaseError("The update could not be verified. Please try again later.");
                }
                // Cleared first because LaunchInstalled returns immediately while busy is set.
                busy = false;
                await LaunchInstalled();
            } catch (OperationCanceledException) { status.Text = "Cancelled safely. Your installed game was kept."; }
            catch (ReleaseError error) { status.Text = error.Message; }
            catch { status.Text = "The update could not finish. Your installed game was kept. Please retry or use the official installer."; }
            finally {
                // Runs only once a download path was chosen, and removes the partial or finished
                // zip on success, failure and cancellation alike.
                if (download != null) {
                    try {
                        if (File.Exists(download)) { UpdateEngine.NoLinks(download); File.Delete(download); }
                    } catch { status.Text = "The temporary update could not be removed. Your installed game was kept."; }
                }
                // Retry stays disabled after a cancellation. "Launch installed" is enabled only
                // when the lock is held and an installed manifest can be read. After a
                // cancellation the window closes here, which FormClosing now allows because busy
                // is false.
                busy = false; retry.Enabled = !cancellation.IsCancellationRequested; try { installed.Enabled = hold != null && engine.Installed() != null; } catch { installed.Enabled = false; } if (cancellation.IsCancellationRequested) Close();
            }
        }
        private async Task LaunchInstalled() {
            if (busy) return;
            busy = true; retry.Enabled = installed.Enabled = false;
            try {
                ReleaseManifest local = await Task.Run(() => engine.Installed());
                if (local == null) throw new ReleaseError("Install the game from the official website first.");
                // With UseShellExecute off, the executable is started directly, with its own
                // folder as the working directory.
                ProcessStartInfo start = new ProcessStartInfo(engine.Executable(local)) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(engine.Executable(local)) };
                using (Process game = Process.Start(start)) {
                    if (game == null) throw new ReleaseError("The game could not start. Please retry.");
                    // The window stays hidden while the game runs. WaitForExit runs on a worker
                    // thread so the UI thread is not blocked.
                    Hide();
                    await Task.Run(() => game.WaitForExit());
                }
                // Cleared before Close so that FormClosing does not turn this close into a
                // cancellation.
                busy = false;
                Close();
            } catch (ReleaseError error) { Show(); status.Text = error.Message; }
            catch { Show(); status.Text = "The installed game could not start. Please use the official installer to repair it."; }
            finally { busy = false; retry.Enabled = !cancellation.IsCancellationRequested; }
        }
    }
}
