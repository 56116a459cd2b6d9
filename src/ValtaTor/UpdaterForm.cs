using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Garrato.UpdateSecurity;

namespace ValtaTor
{
    internal sealed class UpdaterForm : Form
    {
        private readonly Label statusLabel = new Label();
        private readonly bool bootstrap;
        private readonly int waitForProcessId;
        private readonly string manifestUrl;
        private readonly string installFolder;
        private readonly string statePath;
        private readonly string cachePath;

        public UpdaterForm(bool bootstrap, int waitForProcessId)
            : this(bootstrap, waitForProcessId, ConfigurationManager.AppSettings["ManifestUrl"],
                AppDomain.CurrentDomain.BaseDirectory,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValtaTor"))
        {
        }

        internal UpdaterForm(bool bootstrap, int waitForProcessId, string manifestUrl, string installFolder,
            string dataFolder)
        {
            this.bootstrap = bootstrap;
            this.waitForProcessId = waitForProcessId;
            this.manifestUrl = manifestUrl;
            this.installFolder = installFolder;
            statePath = Path.Combine(dataFolder, "release-state.txt");
            cachePath = Path.Combine(dataFolder, "manifest-cache.txt");

            Text = "Neobreach 更新器";
            ClientSize = new Size(420, 120);
            StartPosition = FormStartPosition.CenterScreen;
            statusLabel.Dock = DockStyle.Fill;
            statusLabel.TextAlign = ContentAlignment.MiddleCenter;
            statusLabel.Text = "正在准备更新…";
            Controls.Add(statusLabel);
            // Downloads and the wait for the program to exit would freeze the window, so the run
            // goes to a worker thread once the window is on screen.
            Shown += (sender, e) => Task.Run(() => RunUpdate());
        }

        private void RunUpdate()
        {
            SetStatus("正在下载更新清单…");
            byte[] manifestBytes;
            byte[] signatureBytes;
            bool persistCache = true;
            try
            {
                using (WebClient client = new WebClient())
                {
                    manifestBytes = client.DownloadData(manifestUrl);
                    signatureBytes = client.DownloadData(ManifestSignatureVerifier.BuildSignatureUrl(manifestUrl));
                }
            }
            catch
            {
                // Offline, the last signed pair is used again; it is already cached, so it is not
                // written a second time.
                persistCache = false;
                if (!SignedManifestCache.TryLoad(cachePath, out manifestBytes, out signatureBytes))
                {
                    SetStatus("无法连接更新服务器，请稍后重试。");
                    return;
                }
            }

            if (!ManifestSignatureVerifier.Verify(manifestBytes, signatureBytes))
            {
                SetStatus("更新清单的签名无效，已停止更新。");
                return;
            }
            ApplyVerifiedManifest(manifestBytes, signatureBytes, persistCache);
        }

        /// <summary>
        /// Parses, accepts and installs a manifest whose signature has already been verified;
        /// nothing reaches the install folder until every changed package is downloaded and
        /// matches its hash.
        /// </summary>
        internal void ApplyVerifiedManifest(byte[] manifestBytes, byte[] signatureBytes, bool persistCache)
        {
            UpdateManifest manifest;
            Version version;
            string baseUrl;
            if (!TryParseManifest(manifestBytes, out manifest, out version, out baseUrl))
            {
                SetStatus("更新清单无效，已停止更新。");
                return;
            }

            // A first install has no local version to compare against.
            Version localVersion = bootstrap ? null : typeof(UpdaterForm).Assembly.GetName().Version;
            if (!ManifestReleasePolicy.TryAcceptAndSave(statePath, cachePath, manifest.ReleaseSequence,
                ManifestSignatureVerifier.ComputeSha256Hex(manifestBytes), version, localVersion,
                manifestBytes, signatureBytes, persistCache))
            {
                SetStatus("该版本早于或冲突于已接受的版本，已停止更新。");
                return;
            }

            SetStatus("正在下载更新文件…");
            List<KeyValuePair<string, byte[]>> downloads = new List<KeyValuePair<string, byte[]>>();
            try
            {
                using (WebClient client = new WebClient())
                {
                    foreach (UpdatePackage package in manifest.Packages)
                    {
                        string name = package.Name.Trim().Replace('\\', '/');
                        string path = Path.Combine(installFolder, name.Replace('/', Path.DirectorySeparatorChar));
                        if (File.Exists(path) && HasHash(File.ReadAllBytes(path), package.Sha256)) continue;
                        byte[] data = client.DownloadData(new Uri(new Uri(baseUrl), name));
                        if (!HasHash(data, package.Sha256))
                        {
                            SetStatus("更新文件校验失败，已停止更新。");
                            return;
                        }
                        downloads.Add(new KeyValuePair<string, byte[]>(path, data));
                    }
                }
            }
            catch
            {
                SetStatus("无法下载更新文件，已停止更新。");
                return;
            }
            if (downloads.Count == 0)
            {
                SetStatus("程序已是最新版本。");
                return;
            }

            if (waitForProcessId > 0)
            {
                SetStatus("正在等待程序退出…");
                Program.WaitForProcessExit(waitForProcessId, Timeout.Infinite);
            }
            SetStatus("正在安装更新…");
            try
            {
                foreach (KeyValuePair<string, byte[]> download in downloads)
                {
                    WriteFile(download.Key, download.Value);
                }
            }
            catch
            {
                SetStatus("安装更新失败。");
                return;
            }
            SetStatus("更新已安装。");
        }

        private static bool TryParseManifest(byte[] manifestBytes, out UpdateManifest manifest, out Version version,
            out string baseUrl)
        {
            version = null;
            baseUrl = string.Empty;
            try
            {
                using (MemoryStream stream = new MemoryStream(manifestBytes))
                {
                    manifest = (UpdateManifest)new DataContractJsonSerializer(typeof(UpdateManifest)).ReadObject(stream);
                }
            }
            catch
            {
                manifest = null;
                return false;
            }
            if (manifest == null || manifest.Packages == null || !Version.TryParse(manifest.Version, out version) ||
                !ManifestSignatureVerifier.TryNormalizeAllowedDownloadBaseUrl(manifest.DownloadBaseUrl, out baseUrl))
            {
                return false;
            }
            foreach (UpdatePackage package in manifest.Packages)
            {
                if (package == null || !ManifestSignatureVerifier.IsSafePackageName(package.Name) ||
                    !ManifestSignatureVerifier.IsValidSha256(package.Sha256)) return false;
            }
            return true;
        }

        private static bool HasHash(byte[] data, string sha256)
        {
            return string.Equals(ManifestSignatureVerifier.ComputeSha256Hex(data), sha256.Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        private static void WriteFile(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A side file replaced or moved into place means the program never sees a half-written
            // file.
            string temporaryPath = path + ".new";
            File.WriteAllBytes(temporaryPath, data);
            if (File.Exists(path)) File.Replace(temporaryPath, path, null, true);
            else File.Move(temporaryPath, path);
        }

        private void SetStatus(string text)
        {
            if (InvokeRequired) BeginInvoke(new Action(() => statusLabel.Text = text));
            else statusLabel.Text = text;
        }

        [DataContract]
        internal sealed class UpdateManifest
        {
            [DataMember(Name = "releaseSequence")]
            public long ReleaseSequence;

            [DataMember(Name = "version")]
            public string Version;

            [DataMember(Name = "downloadBaseUrl")]
            public string DownloadBaseUrl;

            [DataMember(Name = "packages")]
            public UpdatePackage[] Packages;
        }

        [DataContract]
        internal sealed class UpdatePackage
        {
            [DataMember(Name = "name")]
            public string Name;

            [DataMember(Name = "sha256")]
            public string Sha256;
        }
    }
}
