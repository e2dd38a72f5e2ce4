/*
 * Stand-in for the downloader library the models use (MultiSegmentDownloader): the state of a
 * download, and of a queue of downloads.
 */
namespace MultiSegmentDownloader.Downloader
{
    public enum DownloaderState
    {
        Idle,
        Connecting,
        Downloading,
        Paused,
        Cancaling,
        Finishing,
        Finished,
        Error,

        /// <summary>
        /// Waiting to try again after a failed request.
        /// </summary>
        Restarting
    }
}
