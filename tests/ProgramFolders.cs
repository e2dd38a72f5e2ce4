using System;
using System.IO;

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

        public void Dispose()
        {
            foreach (var folder in new[] { Documents, ApplicationData })
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }
    }
}
