/*
 * Tests the launcher's entry point in two ways. One test runs Main in-process against a held
 * single-instance mutex. The theory starts a copied launcher as its own process for each mode and
 * compares exit codes. Each row first prepares a state, such as a broken or oversized manifest, an
 * installed release, or a linked folder in the root, then fills {root}, {manifest} and {zip} into
 * the arguments.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace FenvoVio.Launcher.Tests
{
    public class ProgramTests : Scratch
    {
        /// <summary>
        /// In-process, as Mono keeps named mutexes within one process: Main refuses to run while
        /// the single-instance mutex exists.
        /// </summary>
        [Fact]
        public void A_second_launcher_is_refused_while_one_runs()
        {
            // initiallyOwned true takes the mutex here, and created confirms that no other holder
            // existed.
            using (var running = new Mutex(true, ReleaseConnection.MutexName, out bool created))
            {
                Assert.True(created);
                // While the mutex is held, Main is expected to return 1.
                Assert.Equal(1, Program.Main(new[] { "--check-uninstall" }));
                // Released explicitly because this thread owns the mutex.
                running.ReleaseMutex();
            }
        }

        /// <summary>Runs a copy of the launcher in its own folder, which is the installation root.</summary>
        [Theory]
        [InlineData("--install-package {root} {manifest} {zip}", "", 0)]
        [InlineData("--check-install {root} {manifest}", "installed", 0)]
        [InlineData("--check-uninstall", "installed", 0)]
        [InlineData("--install-package {root} {manifest} {zip}", "bad manifest", 1)]
        [InlineData("--check-install {root} {manifest}", "oversize manifest", 1)]
        [InlineData("--install-package {root} {manifest} {zip}", "linked folder", 1)]
        [InlineData("--check-install {root} {manifest}", "linked folder", 1)]
        [InlineData("--check-uninstall", "linked folder", 1)]
        [InlineData("--check-uninstall {root}", "", 2)]
        public void Headless_modes_answer_with_their_exit_codes(string arguments, string state, int expected)
        {
            string root = TestRelease.LauncherRoot();
            var release = new TestRelease("1.0.0");
            // Changing channel from stable to beta breaks a rule the parser checks.
            if (state == "bad manifest") release.Set("channel", "beta");
            string manifest = release.WriteManifest(TestRelease.Temp());
            // Appending as many spaces as the size limit pushes the file over that limit while the
            // JSON it holds stays the same.
            if (state == "oversize manifest") File.AppendAllText(manifest, new string(' ', ReleaseManifest.MaximumManifestBytes));
            if (state == "installed") new UpdateEngine(root, TestRelease.Origin).Install(release.Parse(), release.Zip, CancellationToken.None);
            // A mods link inside the root points at a folder elsewhere; every mode is expected to
            // exit 1 when it meets it.
            if (state == "linked folder") TestRelease.Link(Path.Combine(root, "mods"), TestRelease.Temp());
            string args = arguments.Replace("{root}", root).Replace("{manifest}", manifest).Replace("{zip}", release.Zip);

            Assert.Equal(expected, TestRelease.Run(Path.Combine(root, "FenvoVioLauncher.exe"), args));
            // Only the clean install row also checks that the package became the installed
            // version.
            if (expected == 0 && state == "")
                Assert.Equal("1.0.0", new UpdateEngine(root, TestRelease.Origin).Installed().Version);
        }
    }
}
