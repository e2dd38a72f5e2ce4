/*
 * Tracks each queued serial code as a file named after the code, kept in one of three folders
 * under roaming AppData. A Queue file holds the product name as JSON, an Inprogress file holds
 * downloaded and total counts, and a Completed file holds the save directory. Which folder holds a
 * serial's file is its state: a serial counts as pending only while it has a Queue file and
 * neither an Inprogress nor a Completed file. AddToInprogress starts tracking with a total count.
 * CheckIsDownloadComplete is called once per finished product, and on reaching the total it moves
 * the record to Completed. Queue files are only read here, and Completed files are never removed
 * here.
 */
using Newtonsoft.Json;
using ElneRel.Common;
using ElneRel.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElneRel.Helpers
{
    public static class PendingDownloadQueueHelper
    {
        /// <summary>
        /// Each path ends in a backslash, so a serial code is appended directly to form its file
        /// path.
        /// </summary>
        static string pendingPath = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) +
                                    @"\dordavo\Braberel\Downloader\Queue\";

        static string completedPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                                      @"\dordavo\Braberel\Downloader\Completed\";

        static string inprogressPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                                       @"\dordavo\Braberel\Downloader\Inprogress\";

        /// <summary>
        /// JSON record shapes; Newtonsoft maps the property names to and from the file contents.
        /// </summary>
        private class PendingData
        {
            public string Name { get; set; }
        }
        private class InprogressData
        {
            public int DownloadedCount { get; set; }
            public int TotalCount { get; set; }
        }

        private class CompletedData
        {
            public string Path { get; set; }
        }

        public static ObservableCollection<PendingDownloaderViewModel> GetPendingDownloadCollection(Action<string, bool> callbackAction)
        {
            //Pending files with serial keys
            List<string> pending = new List<string>();

            //Complete downloads initiated by client
            List<string> completed = new List<string>();

            //Started downloads initiated by client
            List<string> inprogress = new List<string>();

            //Construct an observable collection
            ObservableCollection<PendingDownloaderViewModel> pendingDownloadsCollection = new ObservableCollection<PendingDownloaderViewModel>();

            //Extract serial values from files
            if (Directory.Exists(pendingPath))
            {
                // File names are serial codes, so the three lists can be compared directly with
                // exact string matches.
                pending = Directory.GetFiles(pendingPath).Select(c => Path.GetFileName(c)).ToList();
            }
            if (Directory.Exists(completedPath))
            {
                completed = Directory.GetFiles(completedPath).Select(c => Path.GetFileName(c)).ToList();
            }
            if (Directory.Exists(inprogressPath))
            {
                inprogress = Directory.GetFiles(inprogressPath).Select(c => Path.GetFileName(c)).ToList();
            }

            foreach (var s in pending)
            {
                // Example: serial A, with files in Queue and Inprogress, is skipped; serial B,
                // with a file only in Queue, is listed.
                if (!completed.Contains(s) && !inprogress.Contains(s))
                {
                    // The same callback is handed unchanged to every view model.
                    pendingDownloadsCollection.Add(new PendingDownloaderViewModel(s,
                        GetPendingDownloadName(s), callbackAction));
                }
            }

            return pendingDownloadsCollection;
        }

        /// <summary>
        /// Returns an empty name if the folder or the file is missing. Read or JSON errors are not
        /// caught and reach the caller.
        /// </summary>
        public static string GetPendingDownloadName(string serial)
        {
            //Check the pending for the serial
            string name = "";
            if (Directory.Exists(pendingPath))
            {
                string path = pendingPath + serial;
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    var pendingData = JsonConvert.DeserializeObject<PendingData>(json);
                    name = pendingData.Name;
                }
            }

            return name;
        }

        public static void AddToInprogress(string serialCode,int productCount)
        {
            //Update number of products to be downloaded
            if(productCount < 1) { return; }

            CheckAndCreateFolder(inprogressPath);
            var inprogress = new InprogressData {TotalCount = productCount, DownloadedCount = 0};
            // Any existing record is overwritten, which restarts the count at zero.
            WriteJsonToFile(inprogressPath + serialCode, inprogress);
        }

        private static void CheckAndCreateFolder(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        public static void CheckIsDownloadComplete(string queueSerialCode, string directoryToSave)
        {
            //If on finishing the downloaded count is same as total move the file from progress to downloaded
            //And update the downloaded count by 1

            //Check the inprogress for the serial
            var path = inprogressPath + queueSerialCode;
            // No record means the serial is untracked or already completed, so the call does
            // nothing.
            if (!File.Exists(path)) { return; }
            string json = File.ReadAllText(path);
            var inprogress = JsonConvert.DeserializeObject<InprogressData>(json);
            if (inprogress != null)
            {
                // The new count is written back before the comparison, so progress is kept on disk
                // even when this call is not the last.
                inprogress.DownloadedCount++;
                WriteJsonToFile(inprogressPath + queueSerialCode, inprogress);

                // Example: with TotalCount 3, the third call raises the count from 2 to 3 and it
                // matches, so the Inprogress file is deleted and a Completed record holding the
                // save directory is written.
                if (inprogress.DownloadedCount == inprogress.TotalCount)
                {
                    //Remove file after queue is complete
                    File.Delete(path);
                    var completed = new CompletedData {Path = directoryToSave};
                    //Move the progress file to completed
                    CheckAndCreateFolder(completedPath);
                    WriteJsonToFile(completedPath + queueSerialCode, completed);
                }
            }
        }

        /// <summary>
        /// WriteAllText creates the file or replaces its whole contents.
        /// </summary>
        private static void WriteJsonToFile(string path, Object data)
        {
            string output = JsonConvert.SerializeObject(data);
            File.WriteAllText(path, output);
        }
    }
}
