/*
 * Decides whether a signed update manifest may replace the one last accepted, and records the
 * accepted release so later checks can refuse rollbacks. TryAcceptAndSave holds a named mutex
 * while CanAccept compares the incoming sequence, hash and versions with the state file, and then
 * it optionally caches the signed manifest before Save records the new state. The state file holds
 * a positive sequence and an uppercase SHA-256 hex line. The cache holds the base64 manifest and
 * signature. Both files are written to a ".new" file first and then swapped into place.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Garrato.UpdateSecurity
{
    internal static class ManifestReleasePolicy
    {
        /// <summary>
        /// The Local\ prefix scopes the mutex to the current logon session, so processes there
        /// serialize the check-then-write on the state file.
        /// </summary>
        private const string ReleaseStateMutexName =
            @"Local\Garrato.UpdateSecurity.ReleaseState.2CD9B924175E34A9";

        /// <summary>
        /// Returns true only when the lock was taken, CanAccept passed, the cache write succeeded
        /// when requested, and the state was saved; any exception becomes false.
        /// </summary>
        public static bool TryAcceptAndSave(
            string statePath,
            string cachePath,
            long releaseSequence,
            string manifestHash,
            Version remoteVersion,
            Version localVersion,
            byte[] manifestBytes,
            byte[] signatureBytes,
            bool persistCache)
        {
            Mutex mutex = null;
            bool locked = false;
            try
            {
                mutex = new Mutex(false, ReleaseStateMutexName);
                try
                {
                    // A 30-second timeout leaves locked false, so the method returns false without
                    // touching any file.
                    locked = mutex.WaitOne(TimeSpan.FromSeconds(30));
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is still granted to this thread, so it counts as held and
                    // must be released in finally.
                    locked = true;
                }
                if (!locked || !CanAccept(statePath, releaseSequence, manifestHash, remoteVersion, localVersion))
                {
                    return false;
                }
                // The cache is written before the state, so a failed cache write leaves the
                // recorded sequence unchanged.
                if (persistCache && !SignedManifestCache.Save(cachePath, manifestBytes, signatureBytes)) return false;
                return Save(statePath, releaseSequence, manifestHash);
            }
            catch
            {
                return false;
            }
            finally
            {
                // Releasing a mutex this thread does not own throws, hence the locked check.
                if (locked && mutex != null) mutex.ReleaseMutex();
                if (mutex != null) mutex.Dispose();
            }
        }

        /// <summary>
        /// With a saved state of sequence 5 and hash H: sequence 6 with any hash passes, sequence 5
        /// with H in any letter case passes again, and sequence 5 with another hash or sequence 4
        /// fails. A missing state file accepts any otherwise valid input, while a malformed or
        /// unreadable one refuses everything.
        /// </summary>
        public static bool CanAccept(
            string statePath,
            long releaseSequence,
            string manifestHash,
            Version remoteVersion,
            Version localVersion)
        {
            // A remote version below the local one is a downgrade; a null local version skips that
            // test, but a null remote version always fails.
            if (releaseSequence <= 0 || !ManifestSignatureVerifier.IsValidSha256(manifestHash) || remoteVersion == null ||
                (localVersion != null && remoteVersion < localVersion)) return false;

            long saved;
            string savedHash;
            ReleaseStateReadResult result = TryLoad(statePath, out saved, out savedHash);
            if (result == ReleaseStateReadResult.Missing) return true;
            if (result != ReleaseStateReadResult.Valid || releaseSequence < saved) return false;
            return releaseSequence > saved || string.Equals(manifestHash, savedHash, StringComparison.OrdinalIgnoreCase);
        }

        public static bool Save(string statePath, long releaseSequence, string manifestHash)
        {
            if (string.IsNullOrWhiteSpace(statePath) || releaseSequence <= 0 ||
                !ManifestSignatureVerifier.IsValidSha256(manifestHash)) return false;

            // Uppercasing makes the stored text identical for either letter case, which the
            // unchanged-content check below relies on.
            string normalizedHash = manifestHash.Trim().ToUpperInvariant();
            string text = releaseSequence + Environment.NewLine + normalizedHash + Environment.NewLine;
            string temporaryPath = statePath + ".new";
            try
            {
                string directory = Path.GetDirectoryName(statePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                // If the file already holds exactly this text, nothing is rewritten and the call
                // still succeeds.
                if (File.Exists(statePath) && string.Equals(File.ReadAllText(statePath, Encoding.UTF8), text, StringComparison.Ordinal))
                {
                    return true;
                }
                // The full text goes to the temporary file first, so the state file is swapped in
                // one step instead of being overwritten in place.
                File.WriteAllText(temporaryPath, text, new UTF8Encoding(false));
                if (File.Exists(statePath)) File.Replace(temporaryPath, statePath, null, true);
                else File.Move(temporaryPath, statePath);
                return true;
            }
            catch
            {
                TryDelete(temporaryPath);
                return false;
            }
        }

        /// <summary>
        /// Missing means no path or no file, which CanAccept treats as a first install; anything
        /// other than exactly two lines with a positive sequence and 64 hex digits, or a read
        /// error, gives Invalid.
        /// </summary>
        private static ReleaseStateReadResult TryLoad(string statePath, out long releaseSequence, out string manifestHash)
        {
            releaseSequence = 0;
            manifestHash = string.Empty;
            if (string.IsNullOrWhiteSpace(statePath) || !File.Exists(statePath)) return ReleaseStateReadResult.Missing;
            try
            {
                string[] lines = File.ReadAllLines(statePath, Encoding.UTF8);
                if (lines.Length != 2) return ReleaseStateReadResult.Invalid;
                if (!long.TryParse(lines[0], out releaseSequence) || releaseSequence <= 0 ||
                    !ManifestSignatureVerifier.IsValidSha256(lines[1])) return ReleaseStateReadResult.Invalid;
                manifestHash = lines[1].Trim();
                return ReleaseStateReadResult.Valid;
            }
            catch
            {
                return ReleaseStateReadResult.Invalid;
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        private enum ReleaseStateReadResult
        {
            Missing,
            Valid,
            Invalid
        }
    }

    internal static class SignedManifestCache
    {
        /// <summary>
        /// 4 MiB, that is 4,194,304 bytes, measured on the base64 text on disk.
        /// </summary>
        private const long MaximumCacheBytes = 4L * 1024L * 1024L;

        /// <summary>
        /// The signature is verified before anything is written, so only pairs that match a trusted
        /// key reach the cache.
        /// </summary>
        public static bool Save(string cachePath, byte[] manifestBytes, byte[] signatureBytes)
        {
            if (string.IsNullOrWhiteSpace(cachePath) ||
                !ManifestSignatureVerifier.Verify(manifestBytes, signatureBytes)) return false;

            string text = Convert.ToBase64String(manifestBytes) + Environment.NewLine
                + Convert.ToBase64String(signatureBytes) + Environment.NewLine;
            string temporaryPath = cachePath + ".new";
            try
            {
                string directory = Path.GetDirectoryName(cachePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(temporaryPath, text, new UTF8Encoding(false));
                if (File.Exists(cachePath)) File.Replace(temporaryPath, cachePath, null, true);
                else File.Move(temporaryPath, cachePath);
                return true;
            }
            catch
            {
                TryDelete(temporaryPath);
                return false;
            }
        }

        /// <summary>
        /// Checks the size cap before reading, expects exactly two base64 lines, and verifies the
        /// signature again on every load; on any failure both outputs are null.
        /// </summary>
        public static bool TryLoad(string cachePath, out byte[] manifestBytes, out byte[] signatureBytes)
        {
            manifestBytes = null;
            signatureBytes = null;
            try
            {
                FileInfo cacheFile = new FileInfo(cachePath);
                if (!cacheFile.Exists || cacheFile.Length <= 0 || cacheFile.Length > MaximumCacheBytes) return false;
                string[] lines = File.ReadAllLines(cachePath, Encoding.UTF8);
                if (lines.Length != 2) return false;
                manifestBytes = Convert.FromBase64String(lines[0]);
                signatureBytes = Convert.FromBase64String(lines[1]);
                if (!ManifestSignatureVerifier.Verify(manifestBytes, signatureBytes))
                {
                    manifestBytes = null;
                    signatureBytes = null;
                    return false;
                }
                return true;
            }
            catch
            {
                manifestBytes = null;
                signatureBytes = null;
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }
}
