/*
 * Provides fresh temp folders, hex SHA-256 strings and ZIP writing shared by the test classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace PrecogEdition.Tests
{
    static class Scratch
    {
        /// <summary>
        /// A new GUID-named folder under the temp path on each call; nothing here deletes it.
        /// </summary>
        public static string Folder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),
                "precog-test-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        public static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        public static string Zip(string path, IDictionary<string, byte[]> entries)
        {
            // One entry per key, written in the dictionary's enumeration order.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var entry in entries)
                    using (var s = zip.CreateEntry(entry.Key).Open())
                        s.Write(entry.Value, 0, entry.Value.Length);
            return path;
        }
    }
}
