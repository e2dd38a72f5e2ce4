/*
 * Computes checksums of downloaded files.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ElneRel.Helpers
{
    public static class CryptographyHelper
    {
        /// <summary>
        /// The MD5 of the file as lowercase hex.
        /// </summary>
        public static string GetMD5GenerateChecksum(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
