/*
 * Checks PendingDownloadQueueHelper against JSON record files that the test writes into Queue,
 * Inprogress and Completed folders, each named by serial code. It also checks how AddDownloads
 * takes a product's name from a Queue record.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElneRel.Helpers;
using ElneRel.Models;
using Newtonsoft.Json;
using Xunit;

namespace ElneRel.Tests
{
    public class PendingDownloadTests
    {
        /// <summary>
        /// The path of one record: the state folder, then a file named by the serial code.
        /// </summary>
        private static string Record(string state, string serialCode)
        {
            return Path.Combine(ProgramFolders.ApplicationData, "Braberel", "Downloader", state, serialCode);
        }

        private static void WriteRecord(string state, string serialCode, object data)
        {
            // The state folder is created first, since ProgramFolders has removed it.
            Directory.CreateDirectory(Path.GetDirectoryName(Record(state, serialCode)));
            File.WriteAllText(Record(state, serialCode), JsonConvert.SerializeObject(data));
        }

        [Fact]
        public void PendingCodesAreListedUntilTheirDownloadIsComplete()
        {
            using (new ProgramFolders())
            {
                // Codes that also have an Inprogress or Completed record are expected to drop out
                // of the pending list.
                WriteRecord("Queue", "Horns-1-(Win)", new { Name = "French Horns" });
                WriteRecord("Queue", "StringEnsemble-Pro-X12-(Win)", new { Name = "" });
                WriteRecord("Queue", "Choir-(Win)", new { Name = "" });
                WriteRecord("Queue", "Started-1-(Win)", new { Name = "Started" });
                WriteRecord("Inprogress", "Started-1-(Win)", new { DownloadedCount = 0, TotalCount = 1 });
                WriteRecord("Queue", "Done-1-(Win)", new { Name = "Done" });
                WriteRecord("Completed", "Done-1-(Win)", new { Path = "/downloads" });
                var requested = new List<string>();

                // The result is sorted by code because the order of the listing is not part of
                // what is checked.
                var pending = PendingDownloadQueueHelper.GetPendingDownloadCollection((code, showDialog) => requested.Add(code + " " + showDialog))
                    .OrderBy(p => p.SerialCode).ToList();

                Assert.Equal(new[] { "Choir-(Win)", "Horns-1-(Win)", "StringEnsemble-Pro-X12-(Win)" }, pending.Select(p => p.SerialCode));
                // Where the stored name is empty, the test expects a name built from the code:
                // StringEnsemble-Pro-X12-(Win) becomes String Ensemble - Pro.
                Assert.Equal(new[] { "Choir", "French Horns", "String Ensemble - Pro" }, pending.Select(p => p.InstrumentName));
                // A pending entry's DownloadCommand passes its code and true to the callback.
                pending[1].DownloadCommand.Execute(null);
                Assert.Equal(new[] { "Horns-1-(Win) True" }, requested);

                // Two products bought with one code: the record moves on the second finished one.
                PendingDownloadQueueHelper.AddToInprogress("Horns-1-(Win)", 2);
                // With a count of two, the first completion leaves the Inprogress record and
                // creates no Completed one.
                PendingDownloadQueueHelper.CheckIsDownloadComplete("Horns-1-(Win)", "/downloads");
                Assert.True(File.Exists(Record("Inprogress", "Horns-1-(Win)")));
                Assert.False(File.Exists(Record("Completed", "Horns-1-(Win)")));
                // An Inprogress record alone already hides the code from the pending list.
                Assert.DoesNotContain(PendingDownloadQueueHelper.GetPendingDownloadCollection(null), p => p.SerialCode == "Horns-1-(Win)");

                // The second completion removes the Inprogress record and writes the download path
                // as JSON to Completed.
                PendingDownloadQueueHelper.CheckIsDownloadComplete("Horns-1-(Win)", "/downloads");
                Assert.False(File.Exists(Record("Inprogress", "Horns-1-(Win)")));
                Assert.Equal("{\"Path\":\"/downloads\"}", File.ReadAllText(Record("Completed", "Horns-1-(Win)")));
            }
        }

        [Fact]
        public void AddDownloadsNamesAProductFromItsPendingRecord()
        {
            using (new ProgramFolders())
            using (var target = new TempFolder())
            {
                WriteRecord("Queue", "Horns-1-(Win)", new { Name = "French Horns" });
                var manager = new DownloadManager(int.MaxValue);
                var names = new List<string>();
                // Records each name offered and refuses the queue, so nothing is actually added.
                manager.QueueAdding += (product, path) =>
                {
                    names.Add(product.Name);
                    return false;
                };

                List<Product> Products() => new List<Product> { new Product { Name = "Horns", MainParts = new List<string> { "http://localhost/Horns.zip" } } };
                Assert.Empty(manager.AddDownloads(Products(), target.Path, "Horns-1-(Win)"));
                Assert.Empty(manager.AddDownloads(Products(), target.Path, "Unknown-1-(Win)"));

                // A code with a Queue record gives the record's name; an unknown code keeps the
                // product's own name.
                Assert.Equal(new[] { "French Horns", "Horns" }, names);
            }
        }
    }
}
