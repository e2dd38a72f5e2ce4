/*
 * Keeps the application's list of download queues, restoring it at construction from a main
 * serialized file or, when that fails or holds no queues, from a reserve copy, and writing both
 * files again on a timer and on demand. Adding, removing, starting and pausing queues all lock the
 * Queues list. Additions and removals are reported through CollectionChanged so a bound view can
 * follow them. A global rate limit is split evenly among the queues whenever it is set or queues
 * are added, and QueueAdding subscribers can veto each product before a queue is built for it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Timers;

using ElneRel.Helpers;

using MultiSegmentDownloader.Downloader;

namespace ElneRel.Models
{
    public sealed class DownloadManager : INotifyCollectionChanged
    {
        /// <summary>
        /// Raises Autosave on a thread-pool thread every autosaveInterval milliseconds once the
        /// constructor enables it; the locks in SaveState keep it from overlapping other saves or
        /// list changes.
        /// </summary>
        private readonly Timer autosaveTimer = new Timer();
        public List<DownloadQueue> Queues { get; private set; }

        /// <summary>
        /// A handler returning false makes AddDownloads skip that product; with several handlers
        /// only the last one's return value counts, since a multicast delegate yields the result of
        /// its final invocation.
        /// </summary>
        public delegate bool QueueAddingEventHandler(Product product, string pathToSave);
        public event QueueAddingEventHandler QueueAdding;
        private delegate void SaveStateDelegate();
        /// <summary>
        /// Static, so saves from every DownloadManager in the process are serialized against each
        /// other, which matters because all instances write the same two files.
        /// </summary>
        private static object saveLockObject = new object();
        private long maximumRate;

        public long MaximumRate
        {
            get
            {
                return maximumRate;
            }
            set
            {
                maximumRate = value;

                // Each queue gets an equal share by integer division, e.g. 1000 across 3 queues
                // gives each 333, so the shares can add up to slightly less than the total; with
                // no queues the loop body never runs.
                foreach (DownloadQueue queue in Queues)
                {
                    queue.MaximumRate = maximumRate / Queues.Count;
                }
            }
        }

        /// <summary>
        /// Folder under the user's Personal (Documents) folder that holds both state files; the
        /// constructor creates it before any load or save.
        /// </summary>
        private readonly static string SerializationPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"dordaVo\Braberel\Downloader");
        /// <summary>
        /// Each save writes the same list to both files, so a load can fall back to the other one
        /// if one is unreadable or empty.
        /// </summary>
        private readonly string mainSerialisationFile = System.IO.Path.Combine(SerializationPath, "elnerel_main.srl");
        private readonly string reserveSerialisationFile = System.IO.Path.Combine(SerializationPath, "elnerel_reserv.srl");

        /// <summary>
        /// Management of the downloads
        /// </summary>
        /// <param name="autosaveInterval">Interval of the state autosave in milliseconds</param>
        public DownloadManager(int autosaveInterval)
        {
            Directory.CreateDirectory(SerializationPath);

            var serializer = new Serializer<List<DownloadQueue>>();

            // load state
            // Try to load for the 1st time
            try
            {
                // A missing file yields null instead of an exception, sending control to the
                // reserve copy just as a failed deserialization does.
                Queues = File.Exists(mainSerialisationFile) ? serializer.DeSerializeObject(mainSerialisationFile) : null;
            }
            catch (Exception)
            {
                Queues = null;
            }

            // If failed, try to load the reserve copy
            if (Queues == null || Queues.Count == 0)
            {
                // A readable but empty main list also reaches this point; if the reserve copy is
                // missing or broken as well, Queues ends up null and is replaced by a fresh empty
                // list below.
                try
                {
                    Queues = File.Exists(reserveSerialisationFile) ? serializer.DeSerializeObject(reserveSerialisationFile) : null;
                }
                catch (Exception)
                {
                    Queues = null;
                }
            }

            if (Queues == null)
            {
                Queues = new List<DownloadQueue>();
            }

            // Saves the loaded state on a thread-pool thread right away, rewriting both files so
            // they match again, e.g. after only the reserve copy could be read; the Queues lock
            // keeps this save and DeleteAllFinished below from overlapping, in whichever order
            // they run.
            new SaveStateDelegate(SaveState).BeginInvoke(null, null);

            // The timer is enabled only after Queues has been assigned, so an autosave never sees
            // a null list.
            autosaveTimer.Elapsed += this.Autosave;
            autosaveTimer.Interval = autosaveInterval;
            autosaveTimer.Enabled = true;

            // Drops queues that finished and unpacked successfully in an earlier session, raising
            // one Remove notification for them.
            DeleteAllFinished();
        }

        private void Autosave(object sender, ElapsedEventArgs e)
        {
            SaveState();
        }

        /// <summary>
        /// Call to save current state of the application
        /// </summary>
        public void SaveState()
        {
            var serializer = new Serializer<List<DownloadQueue>>();

            // The static lock orders concurrent saves, and the Queues lock stops queues from being
            // added or removed while the list is being written.
            lock (saveLockObject)
            lock (Queues)
            {
                serializer.SerializeObject(mainSerialisationFile, this.Queues);
                serializer.SerializeObject(reserveSerialisationFile, Queues);
            }
        }

        /// <summary>
        /// Builds one DownloadQueue per product that QueueAdding accepts, appends it to Queues and
        /// returns only the new queues. No CollectionChanged event is raised here;
        /// ChangeStateAfterAdding takes the result for that. Any failure is rethrown wrapped in a
        /// general Exception, and queues added before the failing product remain in the list.
        /// </summary>
        public IEnumerable<DownloadQueue> AddDownloads(List<Product> products, string directoryToSave, string serialCode, int segmentCount = 1, bool autoStart = true)
        {
            // An empty list is rejected the same way as null, with ArgumentNullException.
            if (products == null || products.Count == 0)
            {
                throw new ArgumentNullException("products");
            }
            if (string.IsNullOrEmpty(directoryToSave))
            {
                throw new ArgumentNullException("directoryToSave");
            }

            List<DownloadQueue> addedDownloads = new List<DownloadQueue>();

            lock (Queues)
            {
                try
                {
                    foreach (Product product in products)
                    {
                        // The lookup depends only on serialCode, not on the product, so when a
                        // pending name exists every product in this call is renamed to that same
                        // value; an empty result keeps each product's own name.
                        string name = PendingDownloadQueueHelper.GetPendingDownloadName(serialCode);
                        if (name.Length > 0)
                            product.Name = name;

                        if (OnQueueAdding(product, directoryToSave))
                        {
                            var queue = new DownloadQueue(product, directoryToSave, serialCode, segmentCount, autoStart);
                            Queues.Add(queue);
                            addedDownloads.Add(queue);
                        }
                    }

                    // Rebalances every queue, old and new, with the same integer split as the
                    // MaximumRate setter, because the queue count has just changed.
                    foreach (DownloadQueue queue in Queues)
                    {
                        queue.MaximumRate = MaximumRate / Queues.Count;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("An error occured while adding download", ex);
                }
            }

            return addedDownloads;
        }

        /// <summary>
        /// Returns those of products whose Name equals the InstrumentName of an unfinished queue
        /// saving into directoryToSave. Names and directories are compared exactly and
        /// case-sensitively, and finished queues are ignored.
        /// </summary>
        public IList<Product> GetSameDownloads(IList<Product> products, string directoryToSave)
        {
            IDictionary<string,IList<string>> currentProducts = new Dictionary<string,IList<string>>();
            // Only building the lookup needs the lock; the filtering below runs after it is
            // released.
            lock (Queues)
            {
                foreach (DownloadQueue queue in Queues.Where(queue => !queue.IsFinished))
                {
                    if (!currentProducts.ContainsKey(queue.InstrumentName))
                    {
                        currentProducts[queue.InstrumentName] = new List<string>();
                    }
                    currentProducts[queue.InstrumentName].Add(queue.DirectoryToSave);
                }
            }

            return products.Where(product => currentProducts.ContainsKey(product.Name) && currentProducts[product.Name].Contains(directoryToSave)).ToList();
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public void ChangeStateAfterAdding(IEnumerable<DownloadQueue> queues)
        {
            // Copies the sequence into a list so the IList overload of Changed raises one Add
            // event carrying all the given queues.
            Changed(NotifyCollectionChangedAction.Add, queues.ToList());
        }

        public void DeleteDownload(DownloadQueue queue)
        {
            if (queue.CurrentDownloader.State != DownloaderState.Idle
                || queue.CurrentDownloader.State != DownloaderState.Finished
                || queue.CurrentDownloader.State != DownloaderState.Paused)
            {
                queue.Pause();
            }

            // Removal and its Remove notification both happen under the lock, so CollectionChanged
            // subscribers run while Queues is still locked.
            lock (Queues)
            {
                Queues.Remove(queue);
                Changed(NotifyCollectionChangedAction.Remove, queue);
            }
        }

        public void StartAll()
        {
            lock (Queues)
            {
                // Each queue starts only its current part or, if that has finished, its
                // watermarked file.
                foreach (DownloadQueue queue in Queues)
                {
                    queue.Start();
                }
            }
        }

        public void PauseAll()
        {
            lock (Queues)
            {
                foreach (DownloadQueue queue in Queues)
                {
                    queue.Pause();
                }
            }
        }

        public void DeleteAllFinished()
        {
            lock (Queues)
            {
                var removed = new List<object>();

                // Walks backwards so RemoveAt does not shift the indexes still to be visited.
                for (int i = Queues.Count - 1; i >= 0; i--)
                {
                    // A finished queue whose unpacking failed is kept in the list.
                    if (Queues[i].IsFinished && Queues[i].UnpackingSuccessful)
                    {
                        removed.Add(Queues[i]);
                        Queues.RemoveAt(i);
                    }
                }

                // Raised even when nothing was removed, in which case the event carries an empty
                // list.
                Changed(NotifyCollectionChangedAction.Remove, removed);
            }
        }

        private bool OnQueueAdding(Product product, string pathToSave)
        {
            // With no subscribers every product is accepted.
            return (QueueAdding == null || QueueAdding(product, pathToSave));
        }

        private void Changed(NotifyCollectionChangedAction action, object changedItem)
        {
            if (CollectionChanged != null)
            {
                CollectionChanged(this, new NotifyCollectionChangedEventArgs(action, changedItem));
            }
        }

        /// <summary>
        /// Chosen for List arguments such as the added or removed queues, giving a single event
        /// that lists all changed items; a lone DownloadQueue binds to the object overload above.
        /// </summary>
        private void Changed(NotifyCollectionChangedAction action, System.Collections.IList changedItems)
        {
            if (CollectionChanged != null)
            {
                CollectionChanged(this, new NotifyCollectionChangedEventArgs(action, changedItems));
            }
        }
    }
}
