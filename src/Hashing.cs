/*
 * Computes lowercase-hex SHA-256 digests of files in 64 KB chunks, reporting progress per chunk,
 * and checks that a string has exactly that hex form.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RalteVio.Launcher
{
    /// <summary>SHA-256 файлов игры в том виде, в каком их пишет манифест: 64 строчные hex-цифры.</summary>
    public static class Hashing
    {
        public static SHA256 Create()
        {
            return SHA256.Create();
        }

        public static string ToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            // "x2" gives two lowercase digits per byte, e.g. 10 becomes "0a", so a 32-byte digest
            // becomes 64 characters.
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>progress получает число байт каждого прочитанного куска.</summary>
        public static string FileSha256(string path, Action<long> progress)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
            using (SHA256 sha = Create())
            {
                byte[] buf = new byte[64 * 1024];
                int n;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    if (progress != null) progress(n);
                }
                // An empty final block finishes the digest; for an empty file the loop never runs,
                // and this yields the hash of empty input.
                sha.TransformFinalBlock(buf, 0, 0);
                return ToHex(sha.Hash);
            }
        }

        public static bool IsSha256(string text)
        {
            if (text == null || text.Length != 64) return false;
            foreach (char c in text)
            {
                // Uppercase hex is rejected, so callers must lower-case it first, as
                // Manifest.Parse does.
                if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f')) return false;
            }
            return true;
        }
    }
}
