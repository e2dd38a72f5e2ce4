/*
 * Stand-in for the downloader library the models use (MultiSegmentDownloader), written from its
 * callers. A download fetches one URL into one file over one HTTP connection on a worker thread,
 * resuming with a Range request from the bytes it already wrote. It can be paused, retries a failed
 * request, keeps to a rate limit, reports its states through StateChanged from the worker, and
 * takes the file's MD5 from the server's Content-MD5 header. Saving keeps the address, the path,
 * the sizes and the state; a download that was active when saved comes back paused.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using MultiSegmentDownloader.Exceptions;

namespace MultiSegmentDownloader.Downloader
{
    [Serializable]
    public class Downloader : ISerializable
    {
        private const int BufferSize = 8192;
        private const int RequestTimeout = 30000;

        private readonly object syncRoot = new object();
        private readonly string url;
        private Thread worker;
        private volatile bool pauseRequested;

        /// <summary>
        /// Size of the whole file; 0 while no answer of the server told it.
        /// </summary>
        private long fileSize;
        private long transfered;

        public event Action<Downloader, DownloaderState> StateChanged;

        /// <param name="segmentCount">Connections for one download; this stand-in always uses one.</param>
        public Downloader(string url, string filePath, int segmentCount)
        {
            this.url = url;
            FilePath = filePath;
        }

        public string FilePath { get; private set; }

        public DownloaderState State { get; private set; }

        public Exception LastError { get; private set; }

        /// <summary>
        /// The file's MD5 as hex when the server sent a Content-MD5 header, else null.
        /// </summary>
        public string Md5Hash { get; private set; }

        public int MaxRetries { get; set; }

        /// <summary>
        /// Wait before a retry, in milliseconds.
        /// </summary>
        public int RetryDelay { get; set; }

        /// <summary>
        /// Rate limit in KB a second; 0 means no limit.
        /// </summary>
        public long MaximumRate { get; set; }

        /// <summary>
        /// Bytes a second over the last second of downloading; 0 when not downloading.
        /// </summary>
        public double Rate { get; private set; }

        public long Transfered => Interlocked.Read(ref transfered);

        /// <summary>
        /// Percent of the whole file.
        /// </summary>
        public double Progress => fileSize > 0 ? (double)Transfered / fileSize * 100 : 0;

        /// <summary>
        /// Starts or resumes the download on a worker thread. Does nothing while it runs; on a
        /// finished download the worker reports Finished again.
        /// </summary>
        public void Start()
        {
            lock (syncRoot)
            {
                if (worker != null)
                {
                    return;
                }

                pauseRequested = false;
                worker = new Thread(Work) { IsBackground = true };
                worker.Start();
            }
        }

        /// <summary>
        /// Stops the worker and waits for it; the bytes on disk stay for a resume.
        /// </summary>
        public void Pause()
        {
            Thread running;
            lock (syncRoot)
            {
                running = worker;
                if (running == null || pauseRequested)
                {
                    return;
                }
                pauseRequested = true;
            }

            SetState(DownloaderState.Cancaling);
            if (running != Thread.CurrentThread)
            {
                running.Join();
            }

            if (State != DownloaderState.Finished && State != DownloaderState.Error)
            {
                SetState(DownloaderState.Paused);
            }
        }

        private void Work()
        {
            var finalState = Run();

            lock (syncRoot)
            {
                worker = null;
                Rate = 0;
            }

            if (finalState.HasValue)
            {
                SetState(finalState.Value);
            }
        }

        /// <summary>
        /// Returns the state the download ends in, or null when it was paused.
        /// </summary>
        private DownloaderState? Run()
        {
            if (State == DownloaderState.Finished)
            {
                return DownloaderState.Finished;
            }

            SetState(DownloaderState.Connecting);

            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    Transfer();
                    return pauseRequested ? (DownloaderState?)null : DownloaderState.Finished;
                }
                catch (Exception error)
                {
                    if (pauseRequested)
                    {
                        return null;
                    }

                    LastError = error;
                    if (error is OutOfDiskException || attempt >= MaxRetries)
                    {
                        return DownloaderState.Error;
                    }
                }

                SetState(DownloaderState.Restarting);
                for (var waited = 0; waited < RetryDelay && !pauseRequested; waited += 50)
                {
                    Thread.Sleep(50);
                }
            }
        }

        private void Transfer()
        {
            // Only bytes this download wrote itself are resumed; an unknown file starts anew.
            var start = fileSize > 0 && File.Exists(FilePath) ? new FileInfo(FilePath).Length : 0;
            if (fileSize > 0 && start >= fileSize)
            {
                return;
            }

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = RequestTimeout;
            request.ReadWriteTimeout = RequestTimeout;
            if (start > 0)
            {
                request.AddRange(start);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.PartialContent)
                {
                    start = 0;
                }
                fileSize = response.ContentLength < 0 ? 0 : start + response.ContentLength;

                var md5 = response.Headers["Content-MD5"];
                Md5Hash = string.IsNullOrEmpty(md5) ? null : BitConverter.ToString(Convert.FromBase64String(md5)).Replace("-", "").ToLowerInvariant();

                if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(FilePath))).AvailableFreeSpace < fileSize - start)
                {
                    throw new OutOfDiskException();
                }

                Interlocked.Exchange(ref transfered, start);
                SetState(DownloaderState.Downloading);

                using (var input = response.GetResponseStream())
                using (var output = new FileStream(FilePath, start > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    Copy(input, output);
                }

                if (!pauseRequested && fileSize > 0 && Transfered < fileSize)
                {
                    throw new IOException("The connection closed before the whole file was received.");
                }
            }
        }

        private void Copy(Stream input, Stream output)
        {
            var buffer = new byte[BufferSize];
            var windowStart = DateTime.UtcNow;
            long windowBytes = 0;
            int read;

            while (!pauseRequested && (read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
                Interlocked.Add(ref transfered, read);
                windowBytes += read;

                // Keeps to the limit by waiting until the bytes of this window are due.
                while (MaximumRate > 0 && !pauseRequested
                    && windowBytes > MaximumRate * 1024 * (DateTime.UtcNow - windowStart).TotalSeconds)
                {
                    Thread.Sleep(20);
                }

                var elapsed = (DateTime.UtcNow - windowStart).TotalSeconds;
                if (elapsed >= 1)
                {
                    Rate = windowBytes / elapsed;
                    windowStart = DateTime.UtcNow;
                    windowBytes = 0;
                }
            }
        }

        private void SetState(DownloaderState state)
        {
            State = state;
            StateChanged?.Invoke(this, state);
        }

        #region Serialization

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Url", url);
            info.AddValue("FilePath", FilePath);
            info.AddValue("FileSize", fileSize);
            info.AddValue("State", (int)State);
            info.AddValue("Md5Hash", Md5Hash);
            info.AddValue("MaxRetries", MaxRetries);
            info.AddValue("RetryDelay", RetryDelay);
        }

        protected Downloader(SerializationInfo info, StreamingContext context)
        {
            url = info.GetString("Url");
            FilePath = info.GetString("FilePath");
            fileSize = info.GetInt64("FileSize");
            Md5Hash = info.GetString("Md5Hash");
            MaxRetries = info.GetInt32("MaxRetries");
            RetryDelay = info.GetInt32("RetryDelay");

            var state = (DownloaderState)info.GetInt32("State");
            State = state == DownloaderState.Idle || state == DownloaderState.Finished || state == DownloaderState.Error
                ? state
                : DownloaderState.Paused;

            transfered = State == DownloaderState.Finished ? fileSize
                : fileSize > 0 && File.Exists(FilePath) ? new FileInfo(FilePath).Length : 0;
        }

        #endregion
    }
}
