using System;
using System.IO;
using System.Text;
using Garrato.UpdateSecurity;
using Xunit;

namespace ValtaTor.Tests
{
    public sealed class UpdateSecurityTests : IDisposable
    {
        private static readonly string Hash = new string('A', 64);
        private readonly string root = Path.Combine(Path.GetTempPath(), "ValtaTor.Tests." + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        [Fact]
        public void VerifyRefusesEmptyAndNonBase64Signatures()
        {
            byte[] manifest = Encoding.UTF8.GetBytes("{}");
            Assert.False(ManifestSignatureVerifier.Verify(new byte[0], Encoding.ASCII.GetBytes("AAAA")));
            Assert.False(ManifestSignatureVerifier.Verify(manifest, new byte[0]));
            Assert.False(ManifestSignatureVerifier.Verify(manifest, Encoding.ASCII.GetBytes("not base64!")));
        }

        [Fact]
        public void SignatureUrlIsInsertedBeforeQueryOrFragment()
        {
            Assert.Equal("a/m.json.sig?v=2", ManifestSignatureVerifier.BuildSignatureUrl("a/m.json?v=2"));
            Assert.Equal("a/m.json.sig#x?y", ManifestSignatureVerifier.BuildSignatureUrl("a/m.json#x?y"));
        }

        [Fact]
        public void PackageNamesMustStayBelowTheirFolder()
        {
            Assert.True(ManifestSignatureVerifier.IsSafePackageName("bin\\App.exe"));
            foreach (string name in new[] { " ", "/etc/x", "C:x", "a//b", "./a", "a\\..\\b" })
            {
                Assert.False(ManifestSignatureVerifier.IsSafePackageName(name), name);
            }
        }

        [Fact]
        public void DownloadBaseUrlMustBeHttpsOnTheAllowedHost()
        {
            string normalized;
            Assert.True(ManifestSignatureVerifier.TryNormalizeAllowedDownloadBaseUrl("https://DOWNLOADS.example:443/app", out normalized));
            Assert.Equal("https://downloads.example/app/", normalized);
            foreach (string url in new[]
            {
                "http://downloads.example/app/",
                "https://downloads.example.evil/app/",
                "https://downloads.example:8443/app/",
                "https://user:pass@downloads.example/app/",
                "https://downloads.example/app/?x=1",
            })
            {
                Assert.False(ManifestSignatureVerifier.TryNormalizeAllowedDownloadBaseUrl(url, out normalized), url);
            }
        }

        [Fact]
        public void ReleasePolicyRefusesDowngradesRollbacksAndMalformedState()
        {
            string statePath = Path.Combine(root, "release-state.txt");
            Assert.False(ManifestReleasePolicy.CanAccept(statePath, 1, Hash, new Version(1, 0), new Version(2, 0)));
            Assert.True(ManifestReleasePolicy.Save(statePath, 5, Hash));
            Assert.False(ManifestReleasePolicy.CanAccept(statePath, 4, new string('B', 64), new Version(2, 0), null));

            File.WriteAllText(statePath, "5\r\n");
            Assert.False(ManifestReleasePolicy.CanAccept(statePath, 6, Hash, new Version(2, 0), null));
        }

        [Fact]
        public void ManifestCacheSavesOnlySignedData()
        {
            string cachePath = Path.Combine(root, "manifest-cache.txt");
            Assert.False(SignedManifestCache.Save(cachePath, Encoding.UTF8.GetBytes("{}"),
                Encoding.ASCII.GetBytes(Convert.ToBase64String(new byte[384]))));
            Assert.False(File.Exists(cachePath));
        }
    }
}
