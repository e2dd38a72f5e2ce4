/*
 * Gives each instance its own uniquely named directory under the system temp path, created on
 * construction and deleted with its contents on Dispose; File writes bytes to a relative name
 * inside it, and RandomBytes makes repeatable content from a seed.
 */
using System;
using System.IO;

namespace ElneRel.Tests
{
    /// <summary>
    /// A folder under the system temp folder that is removed with everything in it on Dispose.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format has no dashes and keeps folders of separate instances apart.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "elnerel-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string File(string name, byte[] content)
        {
            var path = System.IO.Path.Combine(Path, name);
            // Creates any subfolders in name, such as "a-demo" for "a-demo/a-demo.wav", before
            // writing.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, content);
            return path;
        }

        public static byte[] RandomBytes(int count, int seed)
        {
            var bytes = new byte[count];
            // The same seed and count give the same bytes, so tests can rebuild expected content.
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        public void Dispose()
        {
            // The check avoids an exception when the folder is already gone.
            if (Directory.Exists(Path))
                Directory.Delete(Path, true);
        }
    }
}
