using System;
using System.IO;
using System.Security.Cryptography;
using WelraVex.Logging;
using WelraVex.Utils;
using KeyFile = WelraVex.Licensing.RSA.KeyFile;

namespace WelraVex.Licensing
{
    /// <summary>Reads the imported licence keyfile (SettingsDir\welravex.vkf) and checks the vendor's signature on it.</summary>
    internal static class KeyfileFunctions
    {
        internal const string KeyfileName = "welravex.vkf";

        /// <summary>
        /// The vendor's RSA public key (RSAKeyValue XML) that keyfiles are signed with. The vendor's key is not part
        /// of this source, so it is empty here: no keyfile can be verified, and every keyfile is refused.
        /// </summary>
        private static readonly string VendorPublicKeyXml = "";

        private static (string Path, DateTime Written, long Length, KeyFile Data)? _verified;

        internal static string KeyfilePath => Path.Combine(Common.SettingsDir, KeyfileName);

        /// <summary>
        /// The data of the imported keyfile when its signature verifies, else null (no file, unreadable or forged).
        /// With <paramref name="isTrustedInSsms"/> the keyfile already verified in this SSMS session is reused while
        /// the file is unchanged; otherwise the file is read and verified again.
        /// </summary>
        public static KeyFile? GetKeyfileData(bool isTrustedInSsms) => GetKeyfileData(KeyfilePath, isTrustedInSsms);

        internal static KeyFile? GetKeyfileData(string path, bool isTrustedInSsms = false)
        {
            var file = new FileInfo(path);
            if (!file.Exists)
                return null;

            if (isTrustedInSsms && _verified is { } cached && cached.Path == file.FullName
                && cached.Written == file.LastWriteTimeUtc && cached.Length == file.Length)
                return cached.Data;

            KeyFile data;
            try
            {
                data = KeyFile.Read(file.FullName);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or System.Xml.XmlException or IOException)
            {
                ApplicationLog.Warn("LicenseKeyfileUnreadable", ex.Message);
                return null;
            }

            if (!IsSignedByVendor(data))
            {
                ApplicationLog.Warn("LicenseKeyfileSignatureInvalid", data.Reference);
                return null;
            }

            _verified = (file.FullName, file.LastWriteTimeUtc, file.Length, data);
            return data;
        }

        /// <summary>Verifies the keyfile's RSA signature (PKCS#1 v1.5, SHA-256) with the vendor's public key.</summary>
        private static bool IsSignedByVendor(KeyFile data)
        {
            if (string.IsNullOrWhiteSpace(VendorPublicKeyXml) || data.Signature.Length == 0)
                return false;

            using var rsa = new RSACryptoServiceProvider();
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(VendorPublicKeyXml);
            return rsa.VerifyData(data.SignedData, CryptoConfig.MapNameToOID("SHA256"), data.Signature);
        }

        /// <summary>Moves an imported keyfile that isn't valid out of the way (welravex.vkf -> welravex.vkf.&lt;time&gt;.invalid).</summary>
        /// <returns>The new path, or null when there was no keyfile.</returns>
        public static string? RenameInvalidKeyfile() => RenameInvalidKeyfile(KeyfilePath);

        internal static string? RenameInvalidKeyfile(string path)
        {
            if (!File.Exists(path))
                return null;

            var renamed = path + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".invalid";
            File.Move(path, renamed);
            _verified = null;
            ApplicationLog.Warn("LicenseKeyfileRenamed", Path.GetFileName(renamed));
            return renamed;
        }
    }
}
