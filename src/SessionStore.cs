/*
 * Stores one SessionRecord per Windows user as JSON, encrypted with DPAPI in the current-user
 * scope plus fixed entropy, in a file under local application data. Save serializes, encrypts and
 * overwrites the file, and Load reverses those steps. Any failure while reading, decrypting or
 * parsing deletes the file and returns null, so callers see a damaged or unreadable session as no
 * session.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace RenroRel
{
    internal static class SessionStore
    {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        /// <summary>
        /// Protect and Unprotect must get identical entropy; changing it makes existing files fail
        /// to decrypt, and Load then deletes them.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BELVILIX API Desktop Session v1");

        private static string SessionPath
        {
            get
            {
                string root = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BELVILIX API");
                // The folder is created on every access, so Save never meets a missing directory.
                Directory.CreateDirectory(root);
                return Path.Combine(root, "desktop-session.dat");
            }
        }

        internal static void Save(SessionRecord record)
        {
            byte[] plain = Encoding.UTF8.GetBytes(Serializer.Serialize(record));
            byte[] encrypted = ProtectedData.Protect(
                plain,
                Entropy,
                DataProtectionScope.CurrentUser);
            File.WriteAllBytes(SessionPath, encrypted);
        }

        internal static SessionRecord Load()
        {
            try
            {
                if (!File.Exists(SessionPath))
                {
                    return null;
                }
                byte[] encrypted = File.ReadAllBytes(SessionPath);
                byte[] plain = ProtectedData.Unprotect(
                    encrypted,
                    Entropy,
                    DataProtectionScope.CurrentUser);
                return Serializer.Deserialize<SessionRecord>(Encoding.UTF8.GetString(plain));
            }
            catch
            {
                // Clear swallows its own errors, so Load never throws.
                Clear();
                return null;
            }
        }

        internal static void Clear()
        {
            try
            {
                if (File.Exists(SessionPath))
                {
                    File.Delete(SessionPath);
                }
            }
            catch
            {
            }
        }
    }
}
