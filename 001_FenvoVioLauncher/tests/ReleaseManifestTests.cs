/*
 * Tests the manifest rules through the parser and its helpers. Each refusal row starts from a
 * valid manifest and changes one dotted path with TestRelease.Set. A row adds an unknown key,
 * drops a required one, or bends a version, date, tag, URL, path, hash or total, and Parse must
 * throw ReleaseError. The other theories call SafePath, CompareVersion and OfficialOrigin directly
 * and check only whether they throw, or the sign they return.
 */
using System;
using Xunit;

namespace FenvoVio.Launcher.Tests
{
    public class ReleaseManifestTests : Scratch
    {
        [Theory]
        [InlineData("surprise", 1)]
        [InlineData("windows.files.0.extra", "x")]
        [InlineData("channel", null)]
        [InlineData("windows.installer", null)]
        [InlineData("version", "1.0")]
        [InlineData("version", "01.0.0")]
        [InlineData("minimum_client_version", "1.0.1")]
        [InlineData("schema_version", 2)]
        [InlineData("released_at", "2025-05-01T12:00:00+02:00")]
        [InlineData("git_tag", "1.0.0")]
        [InlineData("windows.package.url", "https://mirror.example/releases/1.0.0/FenvoVio-1.0.0.zip")]
        [InlineData("windows.package.url", ReleaseConnection.WebsiteOrigin + "/downloads/FenvoVio-1.0.0.zip")]
        [InlineData("windows.installer.url", ReleaseConnection.WebsiteOrigin + "/releases/1.0.0/Setup.exe")]
        [InlineData("windows.files.1.path", "fenvovio.EXE")]
        [InlineData("windows.files.1.path", "../a.bin")]
        [InlineData("windows.files.0.sha256", "ABC")]
        [InlineData("windows.uncompressed_bytes", 301)]
        public void Parse_refuses_a_manifest_that_breaks_a_rule(string path, object value)
        {
            // A null value removes the key, e.g. channel null drops a required field. fenvovio.EXE
            // as the second path differs from the first, FenvoVio.exe, only in case, and
            // minimum_client_version 1.0.1 is above the release's own 1.0.0.
            var release = new TestRelease("1.0.0").Set(path, value);
            Assert.Throws<ReleaseError>(() => release.Parse());
        }

        [Theory]
        [InlineData("data/maps/a.bin", true)]
        [InlineData("/x", false)]
        [InlineData("a\\b", false)]
        [InlineData("C:x", false)]
        [InlineData("a//b", false)]
        [InlineData("../x", false)]
        [InlineData("name.", false)]
        [InlineData("aux.dat", false)]
        [InlineData("a?.bin", false)]
        public void SafePath_accepts_only_plain_relative_names(string value, bool accepted)
        {
            // Record.Exception returns null when nothing is thrown, so a row counts as accepted
            // only when SafePath throws no exception of any type.
            Exception error = Record.Exception(() => ReleaseManifest.SafePath(value));
            Assert.Equal(accepted, error == null);
        }

        [Theory]
        [InlineData("1.10.0", "1.9.3", 1)]
        [InlineData("2.0.0", "2.0.0", 0)]
        [InlineData("0.9.9", "1.0.0", -1)]
        public void CompareVersion_compares_parts_as_numbers(string left, string right, int sign)
        {
            // Only the sign is checked. 1.10.0 above 1.9.3 shows that parts compare as numbers,
            // since text order would put 1.10.0 below.
            Assert.Equal(sign, Math.Sign(ReleaseManifest.CompareVersion(left, right)));
        }

        [Theory]
        [InlineData(ReleaseConnection.WebsiteOrigin, true)]
        [InlineData("http://game-updates.example", false)]
        [InlineData("https://game-updates.example/", false)]
        [InlineData("https://game-updates.example:8443", false)]
        [InlineData("https://user@game-updates.example", false)]
        [InlineData("https://localhost", false)]
        [InlineData("https://updates.test", false)]
        public void OfficialOrigin_accepts_only_a_plain_https_host(string value, bool accepted)
        {
            // The refused rows cover http, a trailing slash, a port, user info, localhost and a
            // .test host.
            Exception error = Record.Exception(() => ReleaseManifest.OfficialOrigin(value));
            Assert.Equal(accepted, error == null);
        }
    }
}
