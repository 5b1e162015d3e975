/*
 * Builds releases for the tests in temporary folders. TestRelease writes a zip from chosen
 * entries, then a manifest dictionary whose package and installer records hold the byte count and
 * SHA-256 of that zip and of fixed setup bytes, plus one record per listed file. Tests edit the
 * dictionary through Set before Json, Parse or WriteManifest serialize it, so every edit reaches
 * the parser. Every folder from Temp sits under one shared Scratch path, which Scratch.Dispose
 * deletes after each test; because tests run one at a time, that deletion never removes a folder
 * another test still uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenvoVio.Launcher.Tests
{
    /// <summary>The temporary folders of a test go when it ends (tests run one at a time).</summary>
    public abstract class Scratch : IDisposable
    {
        public void Dispose()
        {
            // Deleting the shared root removes every folder the test made through Temp. IO and
            // access errors are swallowed so a locked file cannot fail the test at dispose. The
            // next Temp call brings the root back, since CreateDirectory makes missing parent
            // folders.
            try { Directory.Delete(TestRelease.Scratch, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>A release built in a temporary folder: the zip and its manifest as an editable tree.</summary>
    internal sealed class TestRelease
    {
        public const string Origin = ReleaseConnection.WebsiteOrigin;
        public static readonly byte[] Game = Encoding.UTF8.GetBytes("stand-in game bytes");
        public readonly string Zip;
        public readonly Dictionary<string, object> Manifest;

        /// <summary>
        /// Lists files (default: FenvoVio.exe and data/a.bin) in the manifest; the zip holds
        /// entries (default: the same files as regular-file entries).
        /// </summary>
        public TestRelease(string version, (string Path, byte[] Data)[] files = null,
            (string Name, byte[] Data, int Attributes)[] entries = null)
        {
            files = files ?? new[] { ("FenvoVio.exe", Game), ("data/a.bin", new byte[300]) };
            // Default entries copy the listed files. 0x81A4 << 16 sets the upper 16 bits of
            // ExternalAttributes, where zip tools keep a Unix mode; here it is the value the
            // summary calls a regular file.
            entries = entries ?? files.Select(f => (f.Path, f.Data, 0x81A4 << 16)).ToArray();
            // Each zip lands in a fresh folder from Temp, named from the version, e.g.
            // FenvoVio-1.0.0.zip.
            Zip = Path.Combine(Temp(), "FenvoVio-" + version + ".zip");
            using (var archive = ZipFile.Open(Zip, ZipArchiveMode.Create))
                foreach (var entry in entries)
                {
                    ZipArchiveEntry item = archive.CreateEntry(entry.Name);
                    item.ExternalAttributes = entry.Attributes;
                    using (Stream output = item.Open()) output.Write(entry.Data, 0, entry.Data.Length);
                }
            // The zip is read back only after the archive's using block has disposed it, so the
            // package record's size and hash match the finished file.
            byte[] zip = File.ReadAllBytes(Zip), setup = Encoding.UTF8.GetBytes("setup");
            // uncompressed_bytes is the total of the listed files' lengths, so an edit to one
            // value breaks the match; the manifest tests rely on this when they set it to 301.
            Manifest = new Dictionary<string, object>
            {
                ["schema_version"] = 1, ["version"] = version, ["minimum_client_version"] = "0.1.0",
                ["api_version"] = 1, ["released_at"] = "2025-05-01T12:00:00Z",
                ["git_revision"] = new string('a', 40), ["git_tag"] = "v" + version, ["channel"] = "stable",
                ["windows"] = new Dictionary<string, object>
                {
                    ["architecture"] = "x86_64", ["executable"] = "FenvoVio.exe",
                    ["package"] = Artifact("FenvoVio-" + version + ".zip", zip, version),
                    ["installer"] = Artifact("FenvoVio-Setup-" + version + ".exe", setup, version),
                    ["files"] = files.Select(f => (object)new Dictionary<string, object>
                        { ["path"] = f.Path, ["bytes"] = f.Data.Length, ["sha256"] = Sha(f.Data) }).ToList(),
                    ["uncompressed_bytes"] = files.Sum(f => f.Data.Length),
                },
            };
        }

        /// <summary>
        /// URLs are built as the origin, then /releases/, the version and the name, e.g.
        /// /releases/1.0.0/FenvoVio-1.0.0.zip; the manifest tests change this layout to see Parse
        /// refuse it.
        /// </summary>
        static Dictionary<string, object> Artifact(string name, byte[] data, string version) =>
            new Dictionary<string, object> { ["url"] = Origin + "/releases/" + version + "/" + name, ["bytes"] = data.Length, ["sha256"] = Sha(data) };

        /// <summary>
        /// Serializes the current dictionary on every call, so earlier Set edits show up in later
        /// Json, Parse and WriteManifest results.
        /// </summary>
        public byte[] Json() => Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(Manifest));

        public ReleaseManifest Parse() => ReleaseManifest.Parse(Json(), Origin);

        /// <summary>Sets the value at a dotted path such as "windows.files.1.path"; null removes the key.</summary>
        public TestRelease Set(string path, object value)
        {
            // Every part but the last walks one level down: a list takes the part as an index, a
            // dictionary as a key. E.g. windows.files.1.path goes to windows, then files, then
            // item 1, and sets path there. A missing key throws, and the last node must be a
            // dictionary or the cast throws.
            string[] parts = path.Split('.');
            object node = Manifest;
            foreach (string part in parts.Take(parts.Length - 1))
                node = node is List<object> list ? list[int.Parse(part)] : ((Dictionary<string, object>)node)[part];
            var last = (Dictionary<string, object>)node;
            // A null value deletes the key, which is how tests drop a required field.
            if (value == null) last.Remove(parts.Last()); else last[parts.Last()] = value;
            return this;
        }

        public string WriteManifest(string folder)
        {
            string path = Path.Combine(folder, "manifest.json");
            File.WriteAllBytes(path, Json());
            return path;
        }

        public static string Sha(byte[] data)
        {
            // Lowercase hex, two digits per byte, so 64 characters for a SHA-256 hash.
            using (var hash = SHA256.Create()) return string.Concat(hash.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// A single root for the whole run, made unique by a GUID under the system temp folder.
        /// </summary>
        public static readonly string Scratch = Path.Combine(Path.GetTempPath(), "fenvovio-tests-" + Guid.NewGuid().ToString("N"));

        public static string Temp()
        {
            string path = Path.Combine(Scratch, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>A folder holding a copy of the launcher, as an installation root.</summary>
        public static string LauncherRoot()
        {
            string root = Temp();
            // Copies the assembly that holds UpdateEngine under the launcher's file name, so Run
            // can start it as a separate process.
            File.Copy(typeof(UpdateEngine).Assembly.Location, Path.Combine(root, "FenvoVioLauncher.exe"));
            return root;
        }

        public static int Run(string file, string arguments)
        {
            // UseShellExecute false starts the file directly. The wait is capped at 60 seconds, so
            // a process that hangs fails the test instead of blocking the run.
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                Assert.True(process.WaitForExit(60000), file + " " + arguments + " did not finish");
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Makes a symbolic link with the ln command, so these tests need a Unix-like host, and a
        /// non-zero exit fails the test. The two paths go into the arguments without quotes.
        /// </summary>
        public static void Link(string link, string target) => Assert.Equal(0, Run("ln", "-s " + target + " " + link));
    }
}
