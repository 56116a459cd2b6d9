/*
 * Gathers the checks an update applies before it uses downloaded data. These are RSA signature
 * verification of the manifest against embedded public keys, SHA-256 hex formatting and
 * validation, derivation of the signature URL, and validation of package names and download base
 * URLs. The methods are static and keep no state. They report bad input by returning false or an
 * empty string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Garrato.UpdateSecurity
{
    internal static class ManifestSignatureVerifier
    {
        // RSA public key used to verify the signed update manifest.
        private static readonly string[] TrustedPublicKeys = new[]
        {
            "<RSAKeyValue><Modulus>5so09SwnQf8SgxYO/5XvlC86rEp5a6T9L0/EFNjoB3K/ZoU20msMJYTfwbdo/g6vUkMp7jRjc+R4vZoiCX51EbyBCUmtHwRsEVMyWa0WbxtcB63C5zeAaEDnyLPlF04G8ixaXcH7+K/OqWU2xG/nTeYvU/cDFn0mTu6H1W36+N1/jPb1cRqBjFd/1PAvF1TC/iZXC33eGrc7hkrv/fCPm6uW764mlVl5PvD2WQ9lraaLfsA1+XhXVohfDFthtmrFjGgSjHmKHYfSyi79hFZ3WHAfoqMa/FNlowfvH25MzggQFK74LHxcTeKqogVGLkCYLi2x2X+NgB6/r4f/76nXL/1lmNUv9QnHest/5gFhn8U2wp/P17x/4zIEQqck4cScGYg3yNgOUu+YDTX1PS2/2gxFQtAmLUfI+U37I1wQs+618rG/adXgzIDoHlETh3EcyRtU38uOTnugDevUI1c05opCjYlEZlu9DH/gzFerwBjSNQ9bed2NtsLxKFLpBL2F</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
        };

        /// <summary>
        /// Compared ignoring case with the parsed URL host in TryNormalizeAllowedDownloadBaseUrl.
        /// </summary>
        private static readonly string[] AllowedDownloadHosts = new[]
        {
            "downloads.example",
        };

        /// <summary>
        /// The signature arrives as ASCII base64 text, is trimmed so a trailing newline is
        /// tolerated, and is checked as an RSA PKCS#1 v1.5 signature over the SHA-256 of the
        /// manifest bytes.
        /// </summary>
        public static bool Verify(byte[] manifestBytes, byte[] encodedSignature)
        {
            if (manifestBytes == null || manifestBytes.Length == 0 ||
                encodedSignature == null || encodedSignature.Length == 0)
            {
                return false;
            }

            byte[] signatureBytes;
            try
            {
                // Non-ASCII bytes decode to '?', which is not base64, so they end in the
                // FormatException branch.
                string encoded = Encoding.ASCII.GetString(encodedSignature).Trim();
                signatureBytes = Convert.FromBase64String(encoded);
            }
            catch (FormatException)
            {
                return false;
            }

            for (int i = 0; i < TrustedPublicKeys.Length; i++)
            {
                // A key that fails to load or verify only moves on to the next key; false is
                // returned when none matches.
                try
                {
                    using (RSA rsa = RSA.Create())
                    {
                        rsa.FromXmlString(TrustedPublicKeys[i]);
                        if (rsa.VerifyData(
                            manifestBytes,
                            signatureBytes,
                            HashAlgorithmName.SHA256,
                            RSASignaturePadding.Pkcs1))
                        {
                            return true;
                        }
                    }
                }
                catch (CryptographicException)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Inserts .sig before whichever of the query or fragment comes first: manifest.json?v=2
        /// becomes manifest.json.sig?v=2.
        /// </summary>
        public static string BuildSignatureUrl(string manifestUrl)
        {
            if (string.IsNullOrWhiteSpace(manifestUrl)) return string.Empty;
            int queryIndex = manifestUrl.IndexOf('?');
            int fragmentIndex = manifestUrl.IndexOf('#');
            int pathEnd = manifestUrl.Length;
            if (queryIndex >= 0 && queryIndex < pathEnd) pathEnd = queryIndex;
            if (fragmentIndex >= 0 && fragmentIndex < pathEnd) pathEnd = fragmentIndex;
            return manifestUrl.Substring(0, pathEnd) + ".sig" + manifestUrl.Substring(pathEnd);
        }

        /// <summary>
        /// Requires exactly 64 hex digits in either case after trimming, the length of a hex
        /// SHA-256 digest.
        /// </summary>
        public static bool IsValidSha256(string value)
        {
            value = (value ?? string.Empty).Trim();
            if (value.Length != 64) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') ||
                    (c >= 'A' && c <= 'F');
                if (!hex) return false;
            }
            return true;
        }

        public static string ComputeSha256Hex(byte[] value)
        {
            if (value == null) return string.Empty;
            using (SHA256 sha256 = SHA256.Create())
            {
                // BitConverter gives uppercase pairs joined by dashes, so removing the dashes
                // leaves 64 uppercase digits; null input gives an empty string, which
                // IsValidSha256 rejects.
                return BitConverter.ToString(sha256.ComputeHash(value)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Accepts only relative paths with non-empty segments, treating backslashes as separators:
        /// pkg/app.zip passes, while ../app.zip, C:\app.zip, /app.zip and pkg//app.zip fail.
        /// </summary>
        public static bool IsSafePackageName(string value)
        {
            string normalized = (value ?? string.Empty).Trim().Replace('\\', '/');
            if (normalized.Length == 0 || normalized.StartsWith("/", StringComparison.Ordinal)
                || normalized.IndexOf(':') >= 0)
            {
                return false;
            }

            string[] parts = normalized.Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length == 0 || parts[i] == "." || parts[i] == "..")
                {
                    return false;
                }
            }
            return true;
        }

        public static bool TryNormalizeAllowedDownloadBaseUrl(string value, out string normalizedUrl)
        {
            normalizedUrl = string.Empty;
            Uri uri;
            // Requires an absolute https URL on port 443 with no user info, query or fragment.
            if (!Uri.TryCreate((value ?? string.Empty).Trim(), UriKind.Absolute, out uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) ||
                !string.IsNullOrEmpty(uri.Fragment) || (!uri.IsDefaultPort && uri.Port != 443))
            {
                return false;
            }

            bool allowed = false;
            for (int i = 0; i < AllowedDownloadHosts.Length; i++)
            {
                if (string.Equals(uri.DnsSafeHost, AllowedDownloadHosts[i], StringComparison.OrdinalIgnoreCase))
                {
                    allowed = true;
                    break;
                }
            }
            if (!allowed) return false;

            // The trailing slash keeps the last path segment as a directory, so /files becomes
            // /files/.
            normalizedUrl = uri.AbsoluteUri;
            if (!normalizedUrl.EndsWith("/", StringComparison.Ordinal))
            {
                normalizedUrl = normalizedUrl + "/";
            }
            return true;
        }
    }
}
