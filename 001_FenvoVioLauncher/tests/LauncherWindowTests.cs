/*
 * Runs LauncherWindow end to end against a live release server at the official origin. It checks
 * the status texts, progress values, installed version and game starts that a run produces. The
 * constructor first reads the version the server offers, so the expected download text can name
 * it, and points FENVOVIO_DEMO_LOG at a per-test file that Starts reads back. Open queues a window
 * onto the shared UI thread, samples it with a timer until it closes, and blocks the test thread
 * until then.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FenvoVio.Launcher.Tests
{
    /// <summary>
    /// Drives the window against the release server stand-in (stubs/release-server/setup) on the
    /// display that xvfb-run gives; the demo game notes each start in FENVOVIO_DEMO_LOG.
    /// </summary>
    public class LauncherWindowTests : Scratch
    {
        /// <summary>
        /// Each test gets its own engine root in a fresh folder, so installed versions do not carry
        /// over between tests.
        /// </summary>
        readonly UpdateEngine engine = new UpdateEngine(TestRelease.Temp(), TestRelease.Origin);
        readonly string log = Path.Combine(TestRelease.Temp(), "game.log");
        readonly List<string> status = new List<string>();
        readonly List<int> progress = new List<int>();
        readonly string served;

        public LauncherWindowTests()
        {
            // A WinForms window needs an X display, so the test stops early without one.
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "run the tests under xvfb-run");
            // Result blocks until the server answers. Any failure is rethrown with a message on
            // how to start the server, so the later asserts never fail for that reason.
            using (var client = new ReleaseClient(TestRelease.Origin))
                try { served = client.Manifest(CancellationToken.None).Result.Version; }
                catch (Exception error) { throw new InvalidOperationException("start the release server stand-in: stubs/release-server/setup", error); }
            // Set per test, after the server check, so each test's game starts go to its own log.
            Environment.SetEnvironmentVariable("FENVOVIO_DEMO_LOG", log);
        }

        /// <summary>
        /// No log file means the game never started, which reads as zero starts.
        /// </summary>
        string[] Starts() => File.Exists(log) ? File.ReadAllLines(log) : new string[0];

        /// <summary>
        /// Mono's WinForms posts every await continuation through one control made on the first
        /// thread that used it, so all windows run on this one thread.
        /// </summary>
        static readonly BlockingCollection<Action> ui = new BlockingCollection<Action>();

        static LauncherWindowTests()
        {
            // The consumer thread runs queued actions in order, one at a time, for the whole run.
            // As a background thread it does not keep the process alive.
            var thread = new Thread(() => { foreach (Action run in ui.GetConsumingEnumerable()) run(); }) { IsBackground = true };
            // WinForms controls expect a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>Runs the window until it closes, noting each status text and progress value.</summary>
        void Open(bool closeMidDownload = false)
        {
            Exception failure = null;
            var closed = new ManualResetEventSlim();
            ui.Add(() =>
            {
                try
                {
                    var window = new LauncherWindow(engine);
                    // The status line is taken as the last Label, the bar as the only ProgressBar
                    // and the button by its text, so a change to the window's layout can break
                    // these lookups.
                    Label text = window.Controls.OfType<Label>().Last();
                    ProgressBar bar = window.Controls.OfType<ProgressBar>().Single();
                    Button close = window.Controls.OfType<Button>().Single(b => b.Text == "Close");
                    text.TextChanged += delegate { status.Add(text.Text); };
                    using (var timer = new System.Windows.Forms.Timer { Interval = 10 })
                    {
                        timer.Tick += delegate
                        {
                            // Samples every 10 ms and records a value only when it differs from
                            // the last one, e.g. 35, 80, 100. LastOrDefault gives 0 on an empty
                            // list, so a starting 0 is never recorded, and changes between ticks
                            // are missed.
                            if (progress.LastOrDefault() != bar.Value) progress.Add(bar.Value);
                            // The flag is cleared before the click, so the close happens once, at
                            // the first tick that sees download progress.
                            if (closeMidDownload && bar.Value > 0) { closeMidDownload = false; close.PerformClick(); }
                        };
                        timer.Start();
                        Application.Run(window);
                    }
                    // The bar's final value is appended after the window closes, even if it
                    // repeats the last sample, so progress.Last() is always the end value.
                    progress.Add(bar.Value);
                }
                catch (Exception error) { failure = error; }
                closed.Set();
            });
            // The message lists the statuses seen so far, which shows where the window stopped.
            Assert.True(closed.Wait(TimeSpan.FromMinutes(2)), "the window stayed open: " + string.Join(" | ", status));
            // Exceptions on the UI thread are caught there and brought to the test thread for this
            // assert.
            Assert.Null(failure);
        }

        [Fact]
        public void Window_updates_starts_the_game_and_closes_then_a_second_start_skips_the_download()
        {
            Open();
            Assert.Equal(new[] { "Checking for updates…", "Downloading version " + served + "…", "Verifying and installing the update…" }, status);
            Assert.Contains(progress, value => value > 0 && value < 100);
            Assert.Equal(100, progress.Last());
            Assert.Equal(served, engine.Installed().Version);
            Assert.EndsWith(Path.Combine("versions", served), Starts().Single());

            // Deleting staging shows that a second run downloads nothing: only the check status
            // appears, staging is not created again, and the game still starts a second time.
            string staging = Path.Combine(engine.Root, "staging");
            Directory.Delete(staging, true);
            status.Clear();
            Open();
            Assert.Equal(new[] { "Checking for updates…" }, status);
            Assert.False(Directory.Exists(staging));
            Assert.Equal(2, Starts().Length);
        }

        [Fact]
        public void Close_during_a_download_cancels_and_keeps_the_installed_game()
        {
            // An older version is installed first, so the cancelled download has a game to fall
            // back to. The test expects the server to offer a newer download over it.
            var installed = new TestRelease("0.1.0");
            engine.Install(installed.Parse(), installed.Zip, CancellationToken.None);
            Open(closeMidDownload: true);
            Assert.Equal("Cancelled safely. Your installed game was kept.", status.Last());
            Assert.Equal("0.1.0", engine.Installed().Version);
            // Staging may remain as a folder but must hold no partial files.
            Assert.Empty(Directory.GetFiles(Path.Combine(engine.Root, "staging")));
            Assert.Empty(Starts());
        }
    }
}
