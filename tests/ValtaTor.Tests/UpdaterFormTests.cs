using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Garrato.UpdateSecurity;
using Xunit;

namespace ValtaTor.Tests
{
    public sealed class UpdaterFormTests : IDisposable
    {
        private const string BaseUrl = "https://downloads.example/app/";
        private readonly string root = Path.Combine(Path.GetTempPath(), "ValtaTor.Tests." + Guid.NewGuid().ToString("N"));

        private string InstallFolder { get { return Path.Combine(root, "install"); } }

        private string StatePath { get { return Path.Combine(root, "data", "release-state.txt"); } }

        public void Dispose()
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        [Fact]
        public void WholeRunRefusesServedManifestWhoseSignatureDoesNotVerify()
        {
            byte[] manifest = Manifest(1, BaseUrl, "bin/App.exe", new string('a', 64));
            byte[] signature = Encoding.ASCII.GetBytes(Convert.ToBase64String(new byte[384]) + "\n");
            int port = FreePort();
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                Task.Run(() =>
                {
                    // The run asks for the manifest, then for its .sig.
                    for (int i = 0; i < 2; i++)
                    {
                        HttpListenerContext context = listener.GetContext();
                        byte[] body = context.Request.Url.AbsolutePath.EndsWith(".sig") ? signature : manifest;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });

                string status = Run("http://127.0.0.1:" + port + "/manifest.json", "更新清单的签名无效，已停止更新。");

                Assert.Equal("更新清单的签名无效，已停止更新。", status);
            }
            Assert.False(File.Exists(StatePath));
            Assert.False(Directory.Exists(InstallFolder));
        }

        [Fact]
        public void WholeRunWithServerDownAndEditedCacheCannotReachServer()
        {
            string cachePath = Path.Combine(root, "data", "manifest-cache.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
            File.WriteAllLines(cachePath, new[]
            {
                Convert.ToBase64String(Manifest(1, BaseUrl, "bin/App.exe", new string('a', 64))),
                Convert.ToBase64String(new byte[384]),
            });

            string status = Run("http://127.0.0.1:" + FreePort() + "/manifest.json", "无法连接更新服务器，请稍后重试。");

            Assert.Equal("无法连接更新服务器，请稍后重试。", status);
            Assert.False(File.Exists(StatePath));
        }

        [Fact]
        public void VerifiedManifestIsAcceptedOnceAndInvalidOrConflictingOnesAreRefused()
        {
            byte[] app = Encoding.UTF8.GetBytes("installed program");
            Directory.CreateDirectory(Path.Combine(InstallFolder, "bin"));
            File.WriteAllBytes(Path.Combine(InstallFolder, "bin", "App.exe"), app);
            string appHash = ManifestSignatureVerifier.ComputeSha256Hex(app).ToLowerInvariant();
            byte[] first = Manifest(42, BaseUrl, "bin\\\\App.exe", appHash);

            using (UpdaterForm form = new UpdaterForm(false, 0, "http://127.0.0.1:1/", InstallFolder, Path.Combine(root, "data")))
            {
                form.ApplyVerifiedManifest(first, new byte[0], false);
                Assert.Equal("程序已是最新版本。", form.Controls[0].Text);
                string[] accepted = new[] { "42", ManifestSignatureVerifier.ComputeSha256Hex(first) };
                Assert.Equal(accepted, File.ReadAllLines(StatePath));

                form.ApplyVerifiedManifest(Manifest(42, BaseUrl, "bin/App.exe", appHash), new byte[0], false);
                Assert.Equal("该版本早于或冲突于已接受的版本，已停止更新。", form.Controls[0].Text);

                foreach (byte[] invalid in new[]
                {
                    Manifest(43, BaseUrl, "../x", appHash),
                    Manifest(43, "https://other.example/app/", "bin/App.exe", appHash),
                })
                {
                    form.ApplyVerifiedManifest(invalid, new byte[0], false);
                    Assert.Equal("更新清单无效，已停止更新。", form.Controls[0].Text);
                }
                Assert.Equal(accepted, File.ReadAllLines(StatePath));
            }
        }

        private string Run(string manifestUrl, string finalStatus)
        {
            using (UpdaterForm form = new UpdaterForm(false, 0, manifestUrl, InstallFolder, Path.Combine(root, "data")))
            {
                form.Show();
                Stopwatch watch = Stopwatch.StartNew();
                while (form.Controls[0].Text != finalStatus && watch.Elapsed < TimeSpan.FromSeconds(30))
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                return form.Controls[0].Text;
            }
        }

        private static byte[] Manifest(long releaseSequence, string baseUrl, string name, string sha256)
        {
            return Encoding.UTF8.GetBytes("{\"releaseSequence\": " + releaseSequence +
                ", \"version\": \"1.2.3\", \"downloadBaseUrl\": \"" + baseUrl +
                "\", \"packages\": [{\"name\": \"" + name + "\", \"sha256\": \"" + sha256 + "\"}]}");
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
