/*
 * Runs the download models end to end against a local test server: each test puts a product on the
 * server, adds it to a DownloadManager that saves into a temporary folder, then waits on state
 * events or queue figures. Every test first creates ProgramFolders, which empties the state
 * folders before the test and again on disposal. AddDownload repeats the window's adding path: add
 * the queue, change its state, then record the code as in progress. The file helpers compare
 * downloaded bytes with the served ones. Low rates are set wherever a test must catch a download
 * partway through.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using ElneRel.Helpers;
using ElneRel.Models;
using MultiSegmentDownloader.Downloader;
using UnrarApplication;
using Xunit;

namespace ElneRel.Tests
{
    /// <summary>
    /// The download jobs through the models, in the order the window's view models call them.
    /// </summary>
    public class DownloadTests
    {
        /// <summary>
        /// Path of the main saved download list. KeepsTheListAcrossRestarts overwrites it so that
        /// the next manager must restore the list from the reserve file.
        /// </summary>
        private static readonly string MainStateFile = Path.Combine(ProgramFolders.Documents, "Braberel", "Downloader", "elnerel_main.srl");

        /// <summary>
        /// What ThreadedDownload and AddDownloaders do with the product data of a code.
        /// </summary>
        private static DownloadQueue AddDownload(DownloadManager manager, TestProduct product, string folder)
        {
            // The last argument decides whether the queue starts at once.
            // StartsAQueueAddedWithoutAutoStartWhenAsked passes false and sees nothing transferred
            // after 300 ms.
            var queues = manager.AddDownloads(product.GetProductData().Products.ToList(), folder, product.Code, 1, true).ToList();
            // The state is changed after adding. The code is then recorded as in progress with the
            // number of queues, and CheckIsDownloadComplete later counts that number off.
            manager.ChangeStateAfterAdding(queues);
            PendingDownloadQueueHelper.AddToInprogress(product.Code, queues.Count);
            // Each test product yields one queue; Assert.Single checks that and returns the queue.
            return Assert.Single(queues);
        }

        /// <summary>
        /// Compares, byte for byte, every file the product lists with the server's copy. A resumed
        /// write that skipped or repeated bytes fails here.
        /// </summary>
        private static void AssertFilesAsServed(TestServer server, TestProduct product, string folder)
        {
            foreach (var name in product.Files)
                Assert.Equal(File.ReadAllBytes(Path.Combine(server.Folder.Path, name)), File.ReadAllBytes(Path.Combine(folder, name)));
        }

        /// <summary>
        /// Sums the lengths of the files directly in the folder. Tests compare this sum with
        /// TotalTransfered to show that every counted byte was also written.
        /// </summary>
        private static long BytesOnDisk(string folder)
        {
            return Directory.GetFiles(folder).Sum(file => new FileInfo(file).Length);
        }

        [Fact]
        public void DownloadsAProductAndUnpacksIt()
        {
            using (new ProgramFolders())
            using (var server = new TestServer())
            using (var target = new TempFolder())
            {
                // The last two arguments are the sizes for this product.
                var product = new TestProduct(server, "Strings", 256 * 1024, 32 * 1024);
                // The rate of 512 is higher than in the pause tests, so this download runs to its
                // end without being caught midway.
                var manager = new DownloadManager(int.MaxValue) { MaximumRate = 512 };
                var queue = AddDownload(manager, product, target.Path);
                var finished = 0;
                // The handler can run on download threads, so the count is raised with
                // Interlocked.
                queue.StateChanged += (sender, state) =>
                {
                    if (state == DownloaderState.Finished)
                        Interlocked.Increment(ref finished);
                };

                // After the first Finished, a 300 ms wait gives any second Finished event time to
                // arrive; the assertion then requires exactly one.
                TestProduct.WaitFor(() => finished > 0);
                Thread.Sleep(300);
                Assert.Equal(1, finished);
                AssertFilesAsServed(server, product, target.Path);
                // The watermarked downloader is checked together with the main parts: each file's
                // MD5 must equal the hash its downloader holds, compared without regard to case.
                foreach (var downloader in queue.DownloaderList.Concat(new[] { queue.Watermarked }))
                    Assert.Equal(CryptographyHelper.GetMD5GenerateChecksum(downloader.FilePath), downloader.Md5Hash, StringComparer.OrdinalIgnoreCase);

                // What DownloaderViewModel.Unpack does once the queue has finished.
                foreach (var file in queue.GetFileToUnpack())
                {
                    // A file is unpacked if its own extension or the one before it is supported.
                    // For Organ.zip.001 the extension is .001, but the file name without extension
                    // is Organ.zip, so .zip is also tried.
                    if (ArchiveUnpacker.SupportExtension(Path.GetExtension(file)) || ArchiveUnpacker.SupportExtension(Path.GetExtension(Path.GetFileNameWithoutExtension(file))))
                        ArchiveUnpacker.Default.Unpack(file, false, true);
                }
                // The watermarked file is unpacked after the main parts, with its first flag set
                // to true, unlike theirs.
                ArchiveUnpacker.Default.Unpack(queue.Watermarked.FilePath, true, true);
                // AddDownload recorded an in-progress count of one, so this single call moves the
                // code's record to Completed, which the last assertion checks.
                PendingDownloadQueueHelper.CheckIsDownloadComplete(queue.SerialCode, queue.DirectoryToSave);

                Assert.Equal(product.Content, File.ReadAllBytes(Path.Combine(target.Path, "Strings.wav")));
                Assert.Equal(product.DemoContent, File.ReadAllBytes(Path.Combine(target.Path, "Strings-demo.wav")));
                // Only the two unpacked wave files may remain in the folder, so no archive part
                // may be left after unpacking.
                Assert.Equal(2, Directory.GetFiles(target.Path).Length);
                // The Completed record is a file named by the product code.
                Assert.True(File.Exists(Path.Combine(ProgramFolders.ApplicationData, "Braberel", "Downloader", "Completed", product.Code)));
            }
        }

        [Fact]
        public void PausesAndResumesADownload()
        {
            using (new ProgramFolders())
            using (var server = new TestServer())
            using (var target = new TempFolder())
            {
                var product = new TestProduct(server, "Brass", 128 * 1024, 32 * 1024);
                // A rate of 64 keeps the transfer slow enough to pause after 16 KB and before the
                // end.
                var manager = new DownloadManager(int.MaxValue) { MaximumRate = 64 };
                var queue = AddDownload(manager, product, target.Path);
                var states = new List<DownloaderState>();
                // States are collected under a lock because events arrive on download threads.
                queue.StateChanged += (sender, state) => { lock (states) states.Add(state); };

                TestProduct.WaitFor(() => queue.TotalTransfered > 16 * 1024);
                manager.PauseAll();
                // The count taken right after the pause must not change during the next 300 ms, so
                // no transfer may still be running.
                var kept = queue.TotalTransfered;
                Thread.Sleep(300);

                Assert.Equal(DownloaderState.Paused, states.Last());
                Assert.Equal(kept, queue.TotalTransfered);
                // The bytes on disk must equal the counted bytes at the pause, with nothing
                // buffered or lost.
                Assert.Equal(kept, BytesOnDisk(target.Path));
                // A range of 1 to TotalSize - 1 proves the pause fell strictly inside the
                // download.
                Assert.InRange(kept, 1, queue.TotalSize - 1);

                // After resuming, the files must match the served ones with no gap or overlap at
                // the join.
                manager.StartAll();
                TestProduct.WaitFor(() => queue.IsFinished);
                AssertFilesAsServed(server, product, target.Path);
            }
        }

        [Fact]
        public void MovesOnWhenTheNextPartFinishedFirst()
        {
            using (new ProgramFolders())
            using (var server = new TestServer())
            using (var target = new TempFolder())
            {
                // The first part is large and the second only 2048 zero bytes, so the second can
                // finish long before the first.
                var first = TempFolder.RandomBytes(800 * 1024, 6);
                server.Folder.File("Organ.zip.001", first);
                server.Folder.File("Organ.zip.002", new byte[2048]);
                // Built by hand rather than through TestProduct: two main parts, WatermarkedPart
                // left unset, and TotalSize the sum of both parts.
                var product = new Product
                {
                    Name = "Organ",
                    MainParts = new List<string> { new Uri(TestServer.Address, "Organ.zip.001").ToString(), new Uri(TestServer.Address, "Organ.zip.002").ToString() },
                    TotalSize = first.Length + 2048
                };
                var manager = new DownloadManager(int.MaxValue) { MaximumRate = 16 };
                // No StartAll is called before the wait below, so the optional arguments' defaults
                // must start the queue.
                var queue = manager.AddDownloads(new List<Product> { product }, target.Path, "Organ").Single();
                var finished = false;
                queue.StateChanged += (sender, state) => finished |= state == DownloaderState.Finished;

                // Paused, and resumed from a file 97.5 % complete: the first part ends slowly.
                TestProduct.WaitFor(() => queue.CurrentDownloader.Transfered > 0);
                manager.PauseAll();
                // While paused, the file is cut to 975 of every 1000 bytes: 819200 bytes become
                // 798720, leaving 20480 bytes to load at rate 16.
                File.WriteAllBytes(queue.CurrentDownloader.FilePath, first.Take(first.Length * 975 / 1000).ToArray());
                manager.StartAll();

                // The window's progress timer reads TotalProgress, which starts the small second part past 98 %.
                TestProduct.WaitFor(() => queue.TotalProgress > 0 && queue.DownloaderList[1].State == DownloaderState.Finished);
                // The first part must still be unfinished, which proves the second part started
                // before the first ended.
                Assert.NotEqual(DownloaderState.Finished, queue.DownloaderList[0].State);
                TestProduct.WaitFor(() => finished && queue.IsFinished);
                // Once everything is finished, the queue's current downloader is the second part.
                Assert.Same(queue.DownloaderList[1], queue.CurrentDownloader);
                // The first file must equal the served bytes in full, so the resumed tail was
                // appended at the cut offset.
                Assert.Equal(first, File.ReadAllBytes(queue.DownloaderList[0].FilePath));
            }
        }

        [Fact]
        public void StartsAQueueAddedWithoutAutoStartWhenAsked()
        {
            using (new ProgramFolders())
            using (var server = new TestServer())
            using (var target = new TempFolder())
            {
                var product = new TestProduct(server, "Brass", 128 * 1024, 32 * 1024);
                var manager = new DownloadManager(int.MaxValue) { MaximumRate = 512 };
                // False as the last argument adds the queue without starting it.
                var queue = manager.AddDownloads(product.GetProductData().Products.ToList(), target.Path, product.Code, 1, false).Single();
                var finished = false;
                queue.StateChanged += (sender, state) => finished |= state == DownloaderState.Finished;

                Thread.Sleep(300);
                // Nothing may be transferred before StartAll.
                Assert.Equal(0, queue.TotalTransfered);

                manager.StartAll();
                TestProduct.WaitFor(() => finished && queue.IsFinished);
                AssertFilesAsServed(server, product, target.Path);
            }
        }

        [Fact]
        public void SavesTheListWhileQueuesAreAddedAndRemoved()
        {
            using (new ProgramFolders())
            using (var target = new TempFolder())
            {
                // A local function builds a fresh list on each call, so no two AddDownloads calls
                // share one list.
                List<Product> Products() => new List<Product> { new Product { Name = "Horns", MainParts = new List<string> { "http://localhost/Horns.zip" } } };
                var manager = new DownloadManager(int.MaxValue);
                // Thirty queues with the same code and folder are added unstarted; no server is
                // needed because none of them downloads.
                for (var i = 0; i < 30; i++)
                    manager.AddDownloads(Products(), target.Path, "Horns-1-(Win)", 1, false);

                // Another thread adds and deletes a queue while the list is saved.
                Exception error = null;
                var saving = true;
                // The changer adds and deletes one queue in a loop until saving is cleared, and
                // stores any exception for the main thread to check.
                var changer = new Thread(() =>
                {
                    try
                    {
                        while (saving)
                            manager.DeleteDownload(manager.AddDownloads(Products(), target.Path, "Horns-1-(Win)", 1, false).Single());
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                });
                changer.Start();
                // Forty saves, 1 ms apart, overlap with the changes. The finally block clears the
                // flag and joins the thread even if SaveState throws.
                try
                {
                    for (var i = 0; i < 40; i++)
                    {
                        manager.SaveState();
                        Thread.Sleep(1);
                    }
                }
                finally
                {
                    saving = false;
                    changer.Join();
                }

                // Any exception from adding or deleting while the list was being saved fails the
                // test here.
                Assert.Null(error);
            }
        }

        [Fact]
        public void KeepsTheListAcrossRestarts()
        {
            using (new ProgramFolders())
            using (var server = new TestServer())
            using (var target = new TempFolder())
            {
                var product = new TestProduct(server, "Choir", 256 * 1024, 32 * 1024);
                // The low rate lets the queue be paused after its first main part finishes and
                // while its second is partway through.
                var before = new DownloadManager(int.MaxValue) { MaximumRate = 64 };
                var queue = AddDownload(before, product, target.Path);
                // Paused on its last main part: the queue's current downloader is also in its list.
                TestProduct.WaitFor(() => queue.DownloaderList[0].State == DownloaderState.Finished && queue.DownloaderList[1].Transfered > 0);
                before.PauseAll();
                Assert.Same(queue.DownloaderList[1], queue.CurrentDownloader);
                // Writes the paused list, whose current downloader is also an entry of
                // DownloaderList.
                before.SaveState();

                // A new manager loads the saved list when it is constructed; it must hold exactly
                // this queue, with the same name, code, folder and transferred count.
                var restored = Assert.Single(new DownloadManager(int.MaxValue).Queues);
                Assert.Equal(product.Name, restored.InstrumentName);
                Assert.Equal(product.Code, restored.SerialCode);
                Assert.Equal(target.Path, restored.DirectoryToSave);
                Assert.Equal(queue.TotalTransfered, restored.TotalTransfered);

                // With the main file damaged, the reserve file is read.
                Thread.Sleep(300);
                // The sleep before this line lets the background save of the manager just created
                // finish, so that save cannot rewrite the main file after it is damaged.
                File.WriteAllText(MainStateFile, "damaged");
                var after = new DownloadManager(int.MaxValue);
                restored = Assert.Single(after.Queues);
                // The restored count must still match when the list is read from the reserve file.
                Assert.Equal(queue.TotalTransfered, restored.TotalTransfered);

                var finished = false;
                restored.StateChanged += (sender, state) => finished |= state == DownloaderState.Finished;
                // The restored queue must resume and produce files identical to the served ones.
                after.StartAll();
                TestProduct.WaitFor(() => finished && restored.IsFinished);
                AssertFilesAsServed(server, product, target.Path);
            }
        }

        [Fact]
        public void DeletesDownloadsAndRefusesTheSameProductInTheSameFolder()
        {
            using (new ProgramFolders())
            using (var server = new TestServer())
            using (var target = new TempFolder())
            {
                var strings = new TestProduct(server, "Strings", 16 * 1024, 8 * 1024);
                var brass = new TestProduct(server, "Brass", 512 * 1024, 8 * 1024);
                var manager = new DownloadManager(int.MaxValue);
                var removed = new List<DownloadQueue>();
                // Collects every queue passed in a Remove notification, in order.
                manager.CollectionChanged += (sender, e) =>
                {
                    if (e.Action == NotifyCollectionChangedAction.Remove)
                        removed.AddRange(e.OldItems.Cast<DownloadQueue>());
                };

                var done = AddDownload(manager, strings, target.Path);
                TestProduct.WaitFor(() => done.IsFinished);
                // Strings finishes at full speed first; the rate is then lowered so that Brass is
                // still running during the checks below.
                manager.MaximumRate = 16;
                var running = AddDownload(manager, brass, target.Path);

                var products = strings.GetProductData().Products.Concat(brass.GetProductData().Products).ToList();
                // Only Brass is expected: the finished Strings queue in the same folder does not
                // count as the same download.
                Assert.Equal(new[] { "Brass" }, manager.GetSameDownloads(products, target.Path).Select(p => p.Name));
                // The same products aimed at a different folder match nothing.
                Assert.Empty(manager.GetSameDownloads(products, Path.Combine(target.Path, "other")));

                manager.QueueAdding += (product, path) => false;
                // A QueueAdding handler that returns false refuses the product, so nothing is
                // added even for the new folder.
                Assert.Empty(manager.AddDownloads(products, Path.Combine(target.Path, "other"), brass.Code));

                // DeleteAllFinished keeps a finished queue whose unpacking failed, and removes it
                // once UnpackingSuccessful is true.
                done.UnpackingSuccessful = false;
                manager.DeleteAllFinished();
                Assert.Equal(new[] { done, running }, manager.Queues);
                done.UnpackingSuccessful = true;
                manager.DeleteAllFinished();
                Assert.Equal(new[] { running }, manager.Queues);
                Assert.Equal(new[] { done }, removed);

                // Deleting a running queue removes it and stops it: its count must not move during
                // the following 300 ms.
                manager.DeleteDownload(running);
                var kept = running.TotalTransfered;
                Thread.Sleep(300);
                Assert.Empty(manager.Queues);
                Assert.Equal(new[] { done, running }, removed);
                Assert.Equal(kept, running.TotalTransfered);
            }
        }

        [Fact]
        public void SharesTheSpeedLimitAmongQueuesAndTheirDownloads()
        {
            using (new ProgramFolders())
            using (var server = new TestServer())
            using (var target = new TempFolder())
            {
                // The main parts are missing on the server, so those downloads keep retrying.
                server.Folder.File("Brass_12345.zip", new byte[1024]);
                // Only Brass's watermarked file exists on the server. Strings' watermarked part
                // and every main part are missing, so those downloads keep retrying.
                Product Product(string name) => new Product
                {
                    Name = name,
                    MainParts = new List<string> { new Uri(TestServer.Address, name + ".zip.001").ToString() },
                    WatermarkedPart = new Uri(TestServer.Address, name + "_12345.zip").ToString(),
                    TotalSize = 1024
                };
                var manager = new DownloadManager(int.MaxValue) { MaximumRate = 64 };
                var waiting = manager.AddDownloads(new List<Product> { Product("Strings") }, target.Path, "Strings").Single();
                var other = manager.AddDownloads(new List<Product> { Product("Brass") }, target.Path, "Brass").Single();

                // A rate of 64 split over two queues gives each queue 32. Each queue splits its 32
                // between its current and watermarked downloads, 16 apiece.
                Assert.Equal(new long[] { 32, 32 }, manager.Queues.Select(q => q.MaximumRate));
                Assert.Equal(16, waiting.CurrentDownloader.MaximumRate);
                Assert.Equal(16, waiting.Watermarked.MaximumRate);

                // A finished watermarked part leaves the queue's whole share to the current download.
                TestProduct.WaitFor(() => other.Watermarked.State == DownloaderState.Finished);
                // At 128 each queue gets 64. Strings still has both downloads running, so each
                // gets 32; Brass's watermarked part has finished, so its current download takes
                // all 64.
                manager.MaximumRate = 128;
                Assert.Equal(32, waiting.CurrentDownloader.MaximumRate);
                Assert.Equal(32, waiting.Watermarked.MaximumRate);
                Assert.Equal(64, other.CurrentDownloader.MaximumRate);

                // Pausing before the using block ends stops the retrying downloads.
                manager.PauseAll();
            }
        }

        [Fact]
        public void QueueFiguresFollowItsDownloads()
        {
            using (new ProgramFolders())
            using (var server = new TestServer())
            using (var target = new TempFolder())
            {
                var manager = new DownloadManager(int.MaxValue) { MaximumRate = 64 };
                var queue = AddDownload(manager, new TestProduct(server, "Choir", 128 * 1024, 32 * 1024), target.Path);

                TestProduct.WaitFor(() => queue.Rate > 0);
                // Once a rate is measured, the estimated time left must lie between 0.1 s and 30
                // s.
                Assert.InRange(queue.TotalLeft, TimeSpan.FromSeconds(0.1), TimeSpan.FromSeconds(30));

                manager.PauseAll();
                // A paused queue reports TimeSpan.MaxValue as its time left.
                Assert.Equal(TimeSpan.MaxValue, queue.TotalLeft);
                Assert.Equal(BytesOnDisk(target.Path), queue.TotalTransfered);
                // TotalProgress is TotalTransfered / TotalSize * 100 in double arithmetic; for
                // example, 32768 of 131072 bytes gives 25.
                Assert.Equal((double)queue.TotalTransfered / queue.TotalSize * 100, queue.TotalProgress);
            }
        }
    }
}
