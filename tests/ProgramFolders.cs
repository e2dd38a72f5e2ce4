using System;
using System.IO;
using System.Threading;

namespace ElneRel.Tests
{
    /// <summary>
    /// The folders the program keeps its state in (the download list, messages, the pending
    /// records): removed before a test, so no earlier state is loaded, and after it.
    /// </summary>
    public sealed class ProgramFolders : IDisposable
    {
        public static readonly string Documents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "dordaVo");
        public static readonly string ApplicationData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "dordavo");

        public ProgramFolders()
        {
            Dispose();
        }

        /// <summary>
        /// A new DownloadManager saves the list once in the background, so a folder may still be
        /// written to while it is removed: then it is removed again.
        /// </summary>
        public void Dispose()
        {
            foreach (var folder in new[] { Documents, ApplicationData })
            {
                for (var tries = 1; Directory.Exists(folder); tries++)
                {
                    try
                    {
                        Directory.Delete(folder, true);
                    }
                    catch (IOException) when (tries < 10)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }
    }
}
