/*
 * Downloads one product as a chain of main-part files fetched one after another, plus an optional
 * watermarked file fetched alongside them. CurrentDownloader is the active main part.
 * HiddenDownloader is the next unfinished part: TotalProgress starts it early once the current
 * part passes 98 percent, and it is promoted when the current part finishes.
 * DownloaderStateChanged translates each downloader's state into a queue state, advances the
 * chain, re-splits the queue's rate limit between the current and watermarked downloaders and
 * raises StateChanged. The queue is stored through ISerializable, and the deserializing
 * constructor rebuilds the chain and its event wiring.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

using MultiSegmentDownloader.Downloader;

namespace ElneRel.Models
{
    [Serializable]
    [KnownType(typeof(Downloader))]
    [KnownType(typeof(List<Downloader>))]
    public class DownloadQueue: ISerializable
    {
        /// <summary>
        /// Reports the queue as a whole: Paused, Finishing, Downloading, or Finished once every
        /// main part and the watermarked file are done.
        /// </summary>
        public event Action<DownloadQueue, DownloaderState> StateChanged;

        public string InstrumentName { get; private set;}
        public string SerialCode { get; private set; }
        public string DirectoryToSave { get; private set; }
        public Downloader CurrentDownloader { get; private set; }
        /// <summary>
        /// The main part that runs after CurrentDownloader; null once no unfinished part other than
        /// the current one remains.
        /// </summary>
        private Downloader HiddenDownloader { get; set; }
        /// <summary>
        /// Optional extra file downloaded in parallel with the main chain; it is paused and resumed
        /// along with the current part.
        /// </summary>
        public Downloader Watermarked { get; private set; }
        private readonly List<Downloader> downloadersList;
        public IList<Downloader> DownloaderList { get { return downloadersList; } }
        /// <summary>
        /// True after construction and also for a loaded queue whose stored data lacks it;
        /// DownloadManager.DeleteAllFinished removes a finished queue only while this is true.
        /// </summary>
        public bool UnpackingSuccessful { get; set; }
        public bool IsFinished
        {
            get
            {
                // All returns true for an empty list, so a queue with no main parts and no
                // watermarked file counts as finished.
                return downloadersList.All(d => d.State == DownloaderState.Finished)
                    && (Watermarked == null || Watermarked.State == DownloaderState.Finished);
            }
        }
        public long TotalSize { get; private set; }
        public double TotalProgress
        {
            get 
            {
                // Reading this property has a side effect: while the current part is downloading
                // past 98 percent and the hidden part is neither downloading nor connecting, the
                // hidden part is started so it is ready before the switch. The early start
                // therefore happens only as often as something reads the progress.
                if (HiddenDownloader != null
                    && HiddenDownloader.State != DownloaderState.Downloading
                    && HiddenDownloader.State != DownloaderState.Connecting
                    && CurrentDownloader != null
                    && CurrentDownloader.State == DownloaderState.Downloading
                    && CurrentDownloader.Progress > ProgressToStartPreparingNextDownload)
                {
                    HiddenDownloader.Start();
                }

                // Percentage of TotalSize, e.g. 250 of 1000 bytes gives 25.0; TotalTransfered
                // includes the watermarked file, and with a TotalSize of 0 the floating-point
                // division gives infinity or NaN.
                return (double)TotalTransfered / TotalSize * 100;
            }
        }
        public double Rate
        {
            get
            {
                // Adds the current part's rate unless it has finished, plus the watermarked file's
                // rate; a pre-started hidden part is not counted.
                double rate = 0;

                if (CurrentDownloader.State != DownloaderState.Finished)
                {
                    rate = CurrentDownloader.Rate;
                }
                if (Watermarked != null)
                {
                    rate += Watermarked.Rate;
                }

                return rate;
            }
        }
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
                // Setting the limit immediately re-splits it among the downloaders that are active
                // right now.
                RedefineMaximumRate();
            }
        }
        public TimeSpan TotalLeft
        {
            get
            {
                double rate = Rate;

                // The cast truncates, so any rate below 1 byte per second counts as zero and
                // yields TimeSpan.MaxValue instead of an enormous value for FromSeconds; e.g. 500
                // bytes left at 100 bytes per second gives 5 seconds.
                if ((long)rate != 0)
                {
                    return TimeSpan.FromSeconds((TotalSize - TotalTransfered) / rate);
                }
                else
                {
                    return TimeSpan.MaxValue;
                }
            }
        }
        public long TotalTransfered
        {
            get
            {
                // Counts every main part, finished or not, so bytes of completed parts stay in the
                // total.
                long total = downloadersList.Aggregate(0L, (current, downloader) => current + downloader.Transfered);

                if (Watermarked != null)
                {
                    total += Watermarked.Transfered;
                }

                return total;
            }
        }

        // Starts preparation of metadata for the next download
        private const double ProgressToStartPreparingNextDownload = 98.0;

        /// <summary>
        /// Creates one downloader per main URL in order, then the watermarked one, starts the first
        /// part and the watermarked file when autoStart is set, and picks the next part as
        /// HiddenDownloader. Only the current and watermarked downloaders get a StateChanged
        /// handler here; a hidden part is subscribed when it is promoted.
        /// </summary>
        public DownloadQueue(Product instrument, string directoryToSave, string serialCode, int segmentCount = 1, bool autoStart = true)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException("instrument");
            }
            if (string.IsNullOrEmpty(directoryToSave))
            {
                throw new ArgumentNullException("directoryToSave");
            }
            // A product with no main parts is downloaded with its watermarked file as the only
            // main part; this changes the product passed in, and no separate watermarked download
            // is then created.
            if (instrument.MainParts.Count == 0)
            {
                instrument.MainParts = new List<string> { instrument.WatermarkedPart };
                instrument.WatermarkedPart = null;
            }

            DirectoryToSave = directoryToSave;
            downloadersList = new List<Downloader>();

            // Monitor locks are re-entrant, so the GetNextDownloader call below, which takes the
            // same lock on this thread, does not block.
            lock (downloadersList)
            {
                TotalSize = instrument.TotalSize; 
                AddDownloadsToList(instrument.MainParts, directoryToSave, segmentCount);

                InstrumentName = instrument.Name;

                //select 1st downloader in a queue as a current and start
                CurrentDownloader = downloadersList.FirstOrDefault();

                SerialCode = serialCode;

                AddWatermarkedDownload(instrument.WatermarkedPart, directoryToSave, segmentCount, autoStart);

                if (CurrentDownloader != null)
                {
                    // The handler is attached after Start, so a state change raised synchronously
                    // inside Start reaches no handler.
                    if (autoStart)
                        CurrentDownloader.Start();
                    CurrentDownloader.StateChanged += DownloaderStateChanged;
                    // For a single-part product no other unfinished part exists and this is null.
                    HiddenDownloader = GetNextDownloader(); 
                }
            }
            UnpackingSuccessful = true;
        }

        private void AddDownloadsToList(IEnumerable<string> urls, string directoryToSave, int segmentCount)
        {
            foreach (string url in urls)
            {
                downloadersList.Add(GetNewDownload(url, directoryToSave, segmentCount));
            }
        }

        private void AddWatermarkedDownload(string watermarkedUrl, string directoryToSave, int segmentCount, bool autoStart)
        {
            // A null or empty URL leaves Watermarked null, which the other members treat as having
            // no watermarked file.
            if (!string.IsNullOrEmpty(watermarkedUrl))
            {
                Watermarked = GetNewDownload(watermarkedUrl, directoryToSave, segmentCount);
                if (autoStart)
                    Watermarked.Start();
                Watermarked.StateChanged += DownloaderStateChanged;
            }
        }

        private Downloader GetNewDownload(string url, string directoryToSave, int segmentCount)
        {
            // The local name is the last segment of the URL path, e.g. a URL ending in
            // /files/pack.part1.rar is saved as pack.part1.rar in directoryToSave; a malformed URL
            // makes the Uri constructor throw.
            var fileUrl = new Uri(url);
            var fileName = Path.GetFileName(fileUrl.LocalPath);

            return new Downloader(url, Path.Combine(directoryToSave, fileName), segmentCount) { MaxRetries = 5, RetryDelay = 1000 };
        }

        private void DownloaderStateChanged(Downloader sender, DownloaderState state)
        {
            // Converting status of the queue
            var queueState = DownloaderState.Downloading;

            // Handles events from the current part and the watermarked file alike, so a stopping
            // state from either one pauses the watermarked file.
            switch (state)
            {
                // Every stopping state reports the queue as Paused and pauses an unfinished
                // watermarked file, keeping it in step with the main chain.
                case DownloaderState.Idle:
                case DownloaderState.Error:
                case DownloaderState.Cancaling:
                case DownloaderState.Paused:
                    queueState = DownloaderState.Paused;

                    if (Watermarked != null && Watermarked.State != DownloaderState.Finished)
                    {
                        Watermarked.Pause();
                    }
                    break;

                case DownloaderState.Finishing:
                    queueState = DownloaderState.Finishing;
                    break;

                case DownloaderState.Finished:

                    // A finished downloader no longer takes a share, so the limit is re-split
                    // among the ones still active.
                    RedefineMaximumRate();

                    // With no next part the chain is over: Finished is raised only when IsFinished
                    // confirms the watermarked file is done too, and the method returns without
                    // forwarding any other state.
                    if (HiddenDownloader == null)
                    {
                        if (IsFinished && StateChanged != null)
                        {
                            StateChanged(this, DownloaderState.Finished);
                        }
                        return;
                    }

                    // The event may come from the watermarked file, so the chain advances only
                    // when the current part itself has finished: the hidden part becomes current,
                    // the next unfinished part becomes hidden, and the new current part is
                    // subscribed, started and given its rate share.
                    if (CurrentDownloader.State == DownloaderState.Finished)
                    {
                        CurrentDownloader = HiddenDownloader;
                        HiddenDownloader = GetNextDownloader();
                        CurrentDownloader.StateChanged += DownloaderStateChanged;
                        CurrentDownloader.Start();
                        RedefineMaximumRate();
                    }
                    break;
            }

            // Downloading is also the result after the chain has moved on to a new part, so an
            // unfinished watermarked file is resumed whenever the queue is neither paused nor
            // finishing.
            if ((queueState == DownloaderState.Downloading) && (Watermarked != null) && (Watermarked.State != DownloaderState.Finished))
            {
                    Watermarked.Start();
            }

            if (StateChanged != null)
            {
                StateChanged(this, queueState);
            }
        }

        private Downloader GetNextDownloader()
        {
            lock (downloadersList)
            {
                // The current part is excluded by reference so it is never chosen as its own
                // successor.
                return downloadersList.FirstOrDefault(downloader => downloader.State != DownloaderState.Finished
                    && !ReferenceEquals(downloader, CurrentDownloader));
            }
        }

        /// <summary>
        /// Counts the current part and the watermarked file as active unless they are finished,
        /// finishing or paused, and gives each active one an equal integer share; e.g. a limit of
        /// 1000 gives 500 each when both are active, 1000 when one is. With neither active nothing
        /// changes, inactive downloaders keep their earlier limit, and the hidden part is never
        /// given one here.
        /// </summary>
        private void RedefineMaximumRate()
        {
            var activeDownloadsNumber = 0;

            if (CurrentDownloader != null 
                && CurrentDownloader.State != DownloaderState.Finished
                && CurrentDownloader.State != DownloaderState.Finishing
                && CurrentDownloader.State != DownloaderState.Paused)
                    activeDownloadsNumber++;

            if (Watermarked != null 
                && Watermarked.State != DownloaderState.Finished
                && Watermarked.State != DownloaderState.Finishing 
                && Watermarked.State != DownloaderState.Paused)
                    activeDownloadsNumber++;

            if (activeDownloadsNumber != 0)
            {
                if (CurrentDownloader != null
                    && CurrentDownloader.State != DownloaderState.Finished
                    && CurrentDownloader.State != DownloaderState.Finishing
                    && CurrentDownloader.State != DownloaderState.Paused)
                {
                    CurrentDownloader.MaximumRate = maximumRate / activeDownloadsNumber;
                }
                if (Watermarked != null 
                    && Watermarked.State != DownloaderState.Finished
                    && Watermarked.State != DownloaderState.Finishing
                    && Watermarked.State != DownloaderState.Paused)
                {
                    Watermarked.MaximumRate = maximumRate / activeDownloadsNumber;
                }
            }
        }

        /// <summary>
        /// Returns the files to unpack, sorted by path: every file that is not a piece of a
        /// multi-part archive, then one path per archive. A path containing .part or .zip. counts
        /// as a piece.
        /// </summary>
        public List<string> GetFileToUnpack() 
        {
            if (downloadersList == null)
            {
                return new List<string>();
            }

            try
            {
                // Sorted Query for parts
                var downloadList = (from d in downloadersList let p = d.FilePath orderby p select p).ToList();

                var partsList = (from d in downloadersList
                                 where (d.FilePath.Contains(".part") || d.FilePath.Contains(".zip."))
                                 let p = d.FilePath
                                 orderby p
                                 select p).ToList();

                // Base names of the pieces: a.part1.rar and a.part2.rar both become a after the
                // .part suffix is cut below, while b.zip.001 becomes b.zip; each base name is then
                // represented by the first sorted piece path containing it.
                var partNames = (from p in partsList select Path.GetFileNameWithoutExtension(p)).ToList();

                downloadList = downloadList.Except(partsList).ToList();

                for (var i = 0; i < partNames.Count; i++)
                {
                    var partIndex = partNames[i].IndexOf(".part", StringComparison.Ordinal);

                    // The test partIndex > 0 leaves a name that starts with .part unchanged.
                    if (partIndex > 0)
                        partNames[i] = partNames[i].Remove(partIndex);
                }

                partNames = partNames.Distinct().ToList();

                downloadList.AddRange(partNames.Select(s => partsList.FirstOrDefault(p => p.Contains(s))));

                return downloadList;
            }
            catch (Exception)
            {
                // Any exception gives an empty list rather than a partial one.
                return new List<string>();
            }
        }

        /// <summary>
        /// Pauses the current part, or the watermarked file only when no unfinished current part
        /// exists; in the first case an unfinished watermarked file is paused by
        /// DownloaderStateChanged once the current part reports Paused. The hidden part is paused
        /// too because TotalProgress may have started it.
        /// </summary>
        public void Pause()
        {
            if (CurrentDownloader != null 
                && CurrentDownloader.State != DownloaderState.Finished)
            {
                CurrentDownloader.Pause();
            }
            else if (Watermarked != null)
            {
                Watermarked.Pause();
            }

            if (HiddenDownloader != null)
            {
                HiddenDownloader.Pause();
            }
        }

        public void Start()
        {
            // Starts only an unfinished current part; the watermarked file is resumed by
            // DownloaderStateChanged once that part reports a state that is not a stopping one.
            if (CurrentDownloader != null 
                && CurrentDownloader.State != DownloaderState.Finished)
            {
                CurrentDownloader.Start();
            } 
            else if (Watermarked != null
                && Watermarked.State != DownloaderState.Finished)
            {
                Watermarked.Start();
            }
        }

        #region Serialisation

        /// <summary>
        /// Stores the chain and the current, hidden and watermarked downloaders; MaximumRate and
        /// the event subscribers are not stored, so a loaded queue has a limit of 0 until
        /// MaximumRate is assigned.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("downloadersList", downloadersList);
            info.AddValue("InstrumentName", InstrumentName);
            info.AddValue("SerialCode", SerialCode);
            info.AddValue("CurrentDownloader", CurrentDownloader);
            info.AddValue("HiddenDownloader", HiddenDownloader);
            info.AddValue("Watermarked", Watermarked);
            info.AddValue("TotalSize", TotalSize);
            info.AddValue("DirectoryToSave", DirectoryToSave);
            info.AddValue("UnpackingSuccessful", UnpackingSuccessful);
        }

        public DownloadQueue(SerializationInfo info, StreamingContext context)
        {
            downloadersList = (List<Downloader>)info.GetValue("downloadersList", typeof(List<Downloader>));

            InstrumentName = info.GetString("InstrumentName");
            // SerialCode and UnpackingSuccessful may be absent from stored data: a missing
            // SerialCode stays null, and a missing UnpackingSuccessful becomes true.
            try
            {
                SerialCode = info.GetString("SerialCode");
            }
            catch { }
            TotalSize = (long)info.GetValue("TotalSize", typeof(long));

            CurrentDownloader = (Downloader)info.GetValue("CurrentDownloader", typeof(Downloader));
            HiddenDownloader = (Downloader)info.GetValue("HiddenDownloader", typeof(Downloader));

            Watermarked = (Downloader)info.GetValue("Watermarked", typeof(Downloader));
            DirectoryToSave = info.GetString("DirectoryToSave");
            try
            {
                UnpackingSuccessful = info.GetBoolean("UnpackingSuccessful");
            }
            catch (Exception)
            {
                UnpackingSuccessful = true;
            }

            // A finished watermarked file gets no handler.
            if ((Watermarked != null) && (Watermarked.State != DownloaderState.Finished))
            {
                Watermarked.StateChanged += DownloaderStateChanged;
            }

            // If the stored current part had finished, the stored hidden part becomes current; it
            // is subscribed below but not started, so the queue stays idle until Start is called.
            // With no hidden part the chain is complete and the constructor returns without
            // subscribing the current part.
            if (CurrentDownloader.State == DownloaderState.Finished)
            {
                if (HiddenDownloader != null)
                {
                    CurrentDownloader = HiddenDownloader;
                    HiddenDownloader = GetNextDownloader();
                }
                else
                {
                    if ((Watermarked == null) || (Watermarked.State == DownloaderState.Finished))
                    {
                        if (StateChanged != null)
                        {
                            StateChanged(this, DownloaderState.Finished);
                        }
                    }
                    return;
                }
            }
            if (CurrentDownloader != null)
                CurrentDownloader.StateChanged += DownloaderStateChanged;
        }

        #endregion
    }
}
