/*
 * Tests UpdateEngine on a fresh root per test, mostly with the default 1.0.0 release. It covers
 * installing and re-installing, the installer version check, refusals during extraction, and
 * checks of the installed tree. Install takes the parsed manifest and the zip path. Installed
 * reads back the active version and throws ReleaseError when files on disk no longer match the
 * manifest.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FenvoVio.Launcher.Tests
{
    public class UpdateEngineTests : Scratch
    {
        readonly UpdateEngine engine = new UpdateEngine(TestRelease.Temp(), TestRelease.Origin);
        readonly TestRelease release = new TestRelease("1.0.0");

        [Fact]
        public void Install_activates_a_verified_release_and_a_second_install_reuses_it()
        {
            engine.Install(release.Parse(), release.Zip, CancellationToken.None);
            Assert.Equal("1.0.0", engine.Installed().Version);
            Assert.Equal(TestRelease.Game, File.ReadAllBytes(engine.Executable(engine.Installed())));

            engine.Install(release.Parse(), release.Zip, CancellationToken.None);
            Assert.Equal("1.0.0", engine.Installed().Version);
            // Installing the same version again leaves current.previous.txt holding that version
            // and a newline, and staging must end up empty.
            Assert.Equal("1.0.0\n", File.ReadAllText(Path.Combine(engine.Root, "current.previous.txt")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(engine.Root, "staging")));
        }

        [Theory]
        [InlineData("1.1.0", false, true)]
        [InlineData("1.0.0", false, true)]
        [InlineData("0.9.0", false, false)]
        [InlineData("1.0.0", true, false)]
        public void CheckInstaller_refuses_an_older_or_conflicting_installer(string version, bool otherBuild, bool accepted)
        {
            engine.Install(release.Parse(), release.Zip, CancellationToken.None);
            // Newer 1.1.0 and the same build pass. Older 0.9.0 fails, and so does 1.0.0 with
            // another git_revision, a different build under the same version.
            var incoming = version == "1.0.0" ? release : new TestRelease(version);
            // Forty b characters keep the revision the same length as the installed build's forty
            // a characters.
            if (otherBuild) incoming.Set("git_revision", new string('b', 40));
            Exception error = Record.Exception(() => engine.CheckInstaller(incoming.Parse()));
            Assert.Equal(accepted, error == null);
            // A refusal must be a ReleaseError, not some other exception.
            if (!accepted) Assert.IsType<ReleaseError>(error);
        }

        /// <summary>Extract runs inside Install; a refused package leaves nothing installed or staged.</summary>
        [Theory]
        [InlineData("unlisted entry")]
        [InlineData("oversize entry")]
        [InlineData("linked entry")]
        public void Install_refuses_a_package_with_unlisted_oversize_or_linked_entries(string fault)
        {
            var files = new[] { ("FenvoVio.exe", TestRelease.Game) };
            var entries = new[] { ("FenvoVio.exe", TestRelease.Game, 0x81A4 << 16) };
            // extra.dll is in the zip but not in the file list, and its attributes are 0.
            if (fault == "unlisted entry") entries = entries.Concat(new[] { ("extra.dll", new byte[4], 0) }).ToArray();
            // The entries are value tuples in an array, so setting Item2 through the element
            // changes the array itself. The entry becomes one byte longer than its listed size.
            if (fault == "oversize entry") entries[0].Item2 = TestRelease.Game.Concat(new byte[1]).ToArray();
            // 0xA1FF << 16 sets the upper attribute bits to the value this test treats as a linked
            // entry.
            if (fault == "linked entry") entries[0].Item3 = 0xA1FF << 16;
            // The manifest lists only the good file, so each fault lives in the zip alone.
            var bad = new TestRelease("1.0.0", files, entries);

            Assert.Throws<ReleaseError>(() => engine.Install(bad.Parse(), bad.Zip, CancellationToken.None));
            // A refused install leaves no active version and no version folder.
            Assert.Null(engine.Installed());
            Assert.False(Directory.Exists(Path.Combine(engine.Root, "versions", "1.0.0")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(engine.Root, "staging")));
        }

        [Theory]
        [InlineData("extra file")]
        [InlineData("altered file")]
        public void Installed_refuses_a_tree_with_extra_or_altered_files(string fault)
        {
            engine.Install(release.Parse(), release.Zip, CancellationToken.None);
            string folder = Path.Combine(engine.Root, "versions", "1.0.0");
            // Either an extra file next to a.bin, or a.bin rewritten at the same 300 bytes with a
            // first byte of 1, so only its hash changes.
            if (fault == "extra file") File.WriteAllText(Path.Combine(folder, "data", "b.bin"), "x");
            else File.WriteAllBytes(Path.Combine(folder, "data", "a.bin"), new byte[] { 1 }.Concat(new byte[299]).ToArray());
            Assert.Throws<ReleaseError>(() => engine.Installed());
        }
    }
}
