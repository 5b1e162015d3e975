/*
 * Runs the launcher's entry point and the HTTP client that fetches the release manifest and update
 * packages. Main takes a single-instance mutex, then does one of three things: handles an
 * installer command line (check or install a package, or check an uninstall), or opens the
 * launcher window. A ReleaseError becomes a message box in interactive runs and exit code 1 in
 * headless ones. ReleaseClient reads the manifest into memory under a 2 MiB cap. It streams a
 * package into a new file, bounded by the artifact's byte count, a 30-minute overall limit and a
 * per-read stall limit, then checks its SHA-256 digest. A failed or cancelled download deletes the
 * file it created.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenvoVio.Launcher
{
    internal static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Any argument makes the run headless, so no message boxes appear and an unrecognised
            // argument set returns 2 instead of opening the window.
            bool headless = args.Length != 0;
            try
            {
                if (!headless)
                {
                    try
                    {
                        // This only tests whether the setup mutex exists. If an installer holds
                        // it, the open succeeds and the ReleaseError escapes to the outer handler.
                        // If it does not exist, the expected WaitHandleCannotBeOpenedException is
                        // swallowed.
                        using (Mutex setup = Mutex.OpenExisting(ReleaseConnection.SetupMutex))
                            throw new ReleaseError(
                                "Please wait for installation to finish.");
                    }
                    catch (WaitHandleCannotBeOpenedException)
                    {
                    }
                }

                bool active;
                // With initiallyOwned true, active comes back false when another process already
                // created the mutex, and then this thread does not own it.
                using (Mutex singleton = new Mutex(true, ReleaseConnection.MutexName, out active))
                {
                    if (!active)
                        throw new ReleaseError(
                            "Close the game or another launcher before continuing.");
                    try
                    {
                        // Both modes take the installation root in args[1] and a manifest path in
                        // args[2]; the four-argument form also passes args[3] to Install.
                        if ((args.Length == 3 && args[0] == "--check-install")
                            || (args.Length == 4 && args[0] == "--install-package"))
                        {
                            UpdateEngine installer = new UpdateEngine(
                                args[1], ReleaseConnection.WebsiteOrigin, null);
                            UpdateEngine.NoLinks(args[2]);
                            // A missing manifest, or one over 2097152 bytes (2 MiB), returns 1
                            // before anything is read, matching the cap on downloaded manifests.
                            if (!File.Exists(args[2]) || new FileInfo(args[2]).Length > 2097152L)
                                return 1;
                            ReleaseManifest manifest = ReleaseManifest.Parse(
                                File.ReadAllBytes(args[2]), ReleaseConnection.WebsiteOrigin);
                            if (manifest.ApiVersion != ReleaseConnection.ApiVersion)
                                return 1;
                            // The check and the optional install run while installer.Lock() is
                            // held, and it is disposed even if either throws.
                            using (installer.Lock())
                            {
                                installer.CheckInstaller(manifest);
                                if (args.Length == 4)
                                    installer.Install(manifest, args[3], CancellationToken.None);
                            }
                            return 0;
                        }
                        UpdateEngine engine = new UpdateEngine(
                            Application.StartupPath, ReleaseConnection.WebsiteOrigin, null);
                        if (args.Length == 1 && args[0] == "--check-uninstall")
                        {
                            using (engine.Lock())
                                UpdateEngine.CheckInstallationLinks(engine.Root);
                            return 0;
                        }
                        if (headless)
                            return 2;
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Application.Run(new LauncherWindow(engine));
                        return 0;
                    }
                    finally
                    {
                        // This finally is only reached after ownership was confirmed. The release
                        // happens before the using block disposes the mutex.
                        singleton.ReleaseMutex();
                    }
                }
            }
            catch (ReleaseError error)
            {
                if (!headless)
                    MessageBox.Show(error.Message, "FenvoVio",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }
            catch (Exception exception)
            {
                if (!headless)
                    MessageBox.Show("The launcher could not open this installation. " +
                        "Please use the official installer.",
                        "FenvoVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Headless callers get the exception's HResult as the exit code; an HResult of 0
                // maps to 1 so a failure never reads as success.
                return headless && exception.HResult != 0 ? exception.HResult : 1;
            }
        }
    }

    internal sealed class ReleaseClient : IDisposable
    {
        private readonly HttpClient client;
        private readonly string origin;
        private readonly TimeSpan readTimeout;

        /// <summary>
        /// Redirects, cookies, default credentials and automatic decompression are all off. Any 3xx
        /// response therefore fails Check, which accepts only 200, and counted bytes are the bytes
        /// on the wire.
        /// </summary>
        public ReleaseClient(string website)
            : this(website, new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseDefaultCredentials = false,
                AutomaticDecompression = System.Net.DecompressionMethods.None
            }, TimeSpan.FromSeconds(60))
        {
        }

        internal ReleaseClient(string website, HttpMessageHandler handler,
            TimeSpan timeout)
        {
            // This runs before any field is assigned or any HttpClient is created.
            ReleaseManifest.OfficialOrigin(website);
            origin = website;
            readTimeout = timeout;
            // With ResponseHeadersRead this 60-second timeout bounds the wait for headers; body
            // reads are bounded by CopyBounded instead.
            client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("FenvoVio-Launcher/1");
        }

        public async Task<ReleaseManifest> Manifest(CancellationToken cancellation)
        {
            using (CancellationTokenSource timeout =
                CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // The whole manifest fetch gets 60 seconds, and the caller's cancellation still
                // applies through the linked source.
                timeout.CancelAfter(TimeSpan.FromSeconds(60));
                using (HttpResponseMessage response = await client.GetAsync(origin + "/release/manifest.json",
                    HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                {
                    // A declared Content-Length over 2 MiB is rejected up front. CopyBounded
                    // enforces the same cap when the header is absent or understated.
                    Check(response, 2L * 1024 * 1024);
                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        await CopyBounded(input, buffer, 2L * 1024 * 1024, null, timeout.Token);
                        return ReleaseManifest.Parse(buffer.ToArray(), origin);
                    }
                }
            }
        }

        public async Task Download(Artifact value, string destination,
            Action<int> progress, CancellationToken cancellation)
        {
            ReleaseManifest.CheckPackage(value, origin);
            UpdateEngine.NoLinks(destination);
            // An existing file is refused here, and CreateNew below refuses one that appears in
            // between, so a download never overwrites a file.
            if (File.Exists(destination))
                throw new ReleaseError("The update could not start. Close the launcher and try again.");
            bool partial = false;
            bool complete = false;
            try
            {
                using (CancellationTokenSource timeout =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    timeout.CancelAfter(TimeSpan.FromMinutes(30));
                    using (HttpResponseMessage response = await client.GetAsync(value.Url,
                        HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                    {
                        Check(response, value.Bytes);
                        using (Stream input = await response.Content.ReadAsStreamAsync())
                        using (FileStream output = new FileStream(destination,
                            FileMode.CreateNew, FileAccess.Write, FileShare.None,
                            65536, true))
                        {
                            // partial turns true only after this call created the file, so the
                            // cleanup below never deletes a file someone else made.
                            partial = true;
                            long bytes = await CopyBounded(input, output, value.Bytes,
                                progress, timeout.Token);
                            // A body that ends early fails here, for example 900 bytes arriving
                            // for Bytes = 1000. A longer body already failed inside CopyBounded.
                            if (bytes != value.Bytes)
                                throw new ReleaseError(
                                    "The update download was interrupted. Your installed game was kept.");
                            // Flush(true) writes the data through to disk before the file is
                            // reopened for hashing.
                            output.Flush(true);
                        }
                    }
                }
                // The hash runs after the stream is closed, and the string comparison is exact and
                // case-sensitive.
                if (ReleaseManifest.Sha256(destination) != value.Sha256)
                    throw new ReleaseError(
                        "The update failed its integrity check. Your installed game was kept.");
                complete = true;
            }
            finally
            {
                // Cleanup covers every failure path: HTTP errors, stalls, cancellation, a size
                // mismatch and a hash mismatch.
                if (partial && !complete && File.Exists(destination))
                {
                    UpdateEngine.NoLinks(destination);
                    File.Delete(destination);
                }
            }
        }

        private static void Check(HttpResponseMessage response, long maximum)
        {
            // This rejects any non-200 status, missing content, any Content-Encoding, or a
            // declared length above maximum.
            if (response.StatusCode != System.Net.HttpStatusCode.OK
                || response.Content == null
                || response.Content.Headers.ContentEncoding.Count != 0
                || (response.Content.Headers.ContentLength.HasValue
                    && response.Content.Headers.ContentLength.Value > maximum))
                throw new ReleaseError(
                    "Updates are temporarily unavailable. Please try again later.");
        }

        /// <summary>
        /// Copies until end of stream and returns the byte total. Each read races a readTimeout
        /// delay, and more than maximum bytes fails.
        /// </summary>
        private async Task<long> CopyBounded(Stream input, Stream output, long maximum,
            Action<int> progress, CancellationToken cancellation)
        {
            byte[] buffer = new byte[65536];
            long copied = 0;
            for (;;)
            {
                cancellation.ThrowIfCancellationRequested();
                // The per-read deadline source exists so the losing delay can be cancelled once
                // the read wins, instead of leaving a timer running.
                using (CancellationTokenSource deadline =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    Task<int> read = input.ReadAsync(buffer, 0, buffer.Length, cancellation);
                    Task first = await Task.WhenAny(read,
                        Task.Delay(readTimeout, deadline.Token));
                    if (!ReferenceEquals(first, read))
                    {
                        // Disposing the input stream ends the stalled read, and ObserveFault keeps
                        // that read's eventual exception from going unobserved.
                        input.Dispose();
                        ObserveFault(read);
                        // Caller cancellation also cancels the delay, so it is checked first and
                        // surfaces as cancellation rather than as a stall error.
                        cancellation.ThrowIfCancellationRequested();
                        throw new ReleaseError(
                            "The download stopped responding. Please try again later.");
                    }
                    deadline.Cancel();
                    int count = await read;
                    if (count == 0) break;
                    // checked makes an overflow throw instead of wrapping past the limit.
                    copied = checked(copied + count);
                    // The chunk is rejected before it is written, so output never holds more than
                    // maximum bytes.
                    if (copied > maximum)
                        throw new ReleaseError(
                            "The download could not be verified. Please try again later.");
                    await output.WriteAsync(buffer, 0, count, cancellation);
                    if (progress != null)
                        progress((int)Math.Min(100, copied * 100 / maximum));
                }
            }
            return copied;
        }

        private static void ObserveFault(Task task)
        {
            // The continuation reads Exception only when the task faulted, which marks that fault
            // as observed.
            task.ContinueWith(delegate (Task value) { var ignored = value.Exception; },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion
                    | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }

    /// <summary>
    /// Main shows this message to interactive users and turns it into exit code 1.
    /// </summary>
    internal sealed class ReleaseError : Exception
    {
        public ReleaseError(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Download fetches Url as given, treats Bytes as both the exact expected length and the copy
    /// limit, and compares Sha256 with the computed digest.
    /// </summary>
    internal sealed class Artifact
    {
        public string Url;
        public long Bytes;
        public string Sha256;
    }

    internal sealed class ReleaseFile
    {
        public string Path;
        public long Bytes;
        public string Sha256;
    }
}
