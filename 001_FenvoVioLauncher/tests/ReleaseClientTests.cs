/*
 * Tests ReleaseClient over an in-memory handler instead of the network. The handler answers the
 * manifest and package URLs with stored bytes, sent as non-seekable streams with no length. The
 * release carries 300000 random bytes, which barely compress, so the package is large. A good
 * fetch must match the zip byte for byte. Each altered body, and a cancel, must raise an error and
 * leave no file at the destination.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FenvoVio.Launcher.Tests
{
    public class ReleaseClientTests : Scratch
    {
        /// <summary>Answers each URL with its bytes, sent without a Content-Length header.</summary>
        sealed class Server : HttpMessageHandler
        {
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            /// <summary>
            /// Keys are absolute URIs, so a request must match a stored URL exactly; any other URL
            /// gets 404.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) =>
                Task.FromResult(Files.TryGetValue(request.RequestUri.AbsoluteUri, out byte[] body)
                    ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new Unsized(body)) }
                    : new HttpResponseMessage(HttpStatusCode.NotFound));
        }

        sealed class Unsized : MemoryStream
        {
            public Unsized(byte[] data) : base(data) { }
            /// <summary>
            /// With no seek, StreamContent cannot compute a length, so responses carry no
            /// Content-Length header.
            /// </summary>
            public override bool CanSeek => false;
        }

        readonly TestRelease release = new TestRelease("1.0.0", new[] { ("FenvoVio.exe", TestRelease.Game), ("data/a.bin", Noise(300000)) });
        readonly Server server = new Server();
        readonly string destination = Path.Combine(TestRelease.Temp(), "download.zip");

        public ReleaseClientTests()
        {
            server.Files[TestRelease.Origin + "/release/manifest.json"] = release.Json();
            // The package URL comes from the parsed manifest, so it is the one the client will
            // request.
            server.Files[release.Parse().Package.Url] = File.ReadAllBytes(release.Zip);
        }

        static byte[] Noise(int count)
        {
            var data = new byte[count];
            // Seed 7 gives the same bytes on every run.
            new Random(7).NextBytes(data);
            return data;
        }

        /// <summary>
        /// The handler replaces the network, and a 10-second timeout bounds each request.
        /// </summary>
        ReleaseClient Client() => new ReleaseClient(TestRelease.Origin, server, TimeSpan.FromSeconds(10));

        [Fact]
        public async Task Manifest_then_Download_fetches_the_package_with_progress()
        {
            var seen = new List<int>();
            using (ReleaseClient client = Client())
            {
                ReleaseManifest manifest = await client.Manifest(CancellationToken.None);
                Assert.Equal("1.0.0", manifest.Version);
                await client.Download(manifest.Package, destination, seen.Add, CancellationToken.None);
            }
            Assert.Equal(File.ReadAllBytes(release.Zip), File.ReadAllBytes(destination));
            // Progress must be reported more than once, start below 100 and end at exactly 100.
            Assert.True(seen.Count > 1 && seen.First() < 100 && seen.Last() == 100, string.Join(",", seen));
        }

        [Theory]
        [InlineData("short body")]
        [InlineData("oversize body")]
        [InlineData("wrong hash")]
        [InlineData("cancelled")]
        public async Task Download_refuses_a_bad_body_and_removes_the_partial_file(string fault)
        {
            Artifact package = release.Parse().Package;
            byte[] body = server.Files[package.Url];
            // One byte short, one byte extra, or the byte at index 100 inverted at the same
            // length; each must end in ReleaseError.
            if (fault == "short body") body = body.Take(body.Length - 1).ToArray();
            if (fault == "oversize body") body = body.Concat(new byte[1]).ToArray();
            if (fault == "wrong hash") body = body.Select((b, i) => i == 100 ? (byte)~b : b).ToArray();
            server.Files[package.Url] = body;
            using (var cancellation = new CancellationTokenSource())
            using (ReleaseClient client = Client())
            {
                // In the cancelled case the first progress report cancels the token, so the
                // download is expected to stop with OperationCanceledException instead of
                // ReleaseError.
                Exception error = await Record.ExceptionAsync(() => client.Download(package, destination,
                    value => { if (fault == "cancelled") cancellation.Cancel(); }, cancellation.Token));
                Assert.IsAssignableFrom(fault == "cancelled" ? typeof(OperationCanceledException) : typeof(ReleaseError), error);
            }
            // Whatever the fault, the partial destination file must be gone.
            Assert.False(File.Exists(destination));
        }
    }
}
