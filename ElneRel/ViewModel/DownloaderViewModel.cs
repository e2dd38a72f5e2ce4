/*
 * Presents one DownloadQueue as a list item: it turns the queue's downloader state changes into an
 * ItemState, a status line and a file name for the view, and exposes start, pause, delete and
 * retry-unpack commands. The queue's StateChanged event feeds DownloaderStateChanged, which sets
 * State, raises Started, Paused or Ended on new threads, starts Unpack when a download finishes,
 * and on an error pauses the downloaders and shows a message box through the application
 * dispatcher. Unpack runs on its own thread, checks MD5 hashes, then extracts archives. The
 * startRequested and pauseRequested flags are shared between the commands and the handler so
 * repeated clicks are dropped while a request is pending.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using MultiSegmentDownloader.Downloader;
using ElneRel.Common;
using ElneRel.Helpers;
using ElneRel.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using UnrarApplication;

namespace ElneRel.ViewModel
{
    public class DownloaderViewModel : ViewModelBase
    {
        /// <summary>
        /// Has failed trying to unpack the Instrument "{0}".
        /// </summary>
        /// <value>The unpack failed message template.</value>
        public const string UnpackFailedMessageTemplate = "The Instrument \"{0}\" failed to unpack. \nPlease, try to unpack it manually.";

        /// <summary>
        /// The can't save product due to not enough disk space message.
        /// </summary>
        /// <value>The not enough disk space message.</value>
        public const string NotEnoughDiskSpaceMessage = "The product can't be saved: Not enough disk space.";

        /// <summary>
        /// The messages header.
        /// </summary>
        /// <value>The messages header.</value>
        public const string MessagesHeader = "Braberel";

        /// <summary>
        /// The archive part postfix.
        /// </summary>
        /// <value>The archive part postfix.</value>
        public const string ArchivePartPostfix = ".part";

        /// <summary>
        /// The archive part regular expression.
        /// </summary>
        /// <value>The archive part regular expression.</value>
        public const string ArchivePartRegularExpression = @"\.part[0-9]+\.rar$";

        /// <summary>
        /// The watermarked archive regular expression.
        /// </summary>
        /// <value>The watermarked archive regular expression.</value>
        public const string WatermarkedArchiveRegularExpression = @".+_\d{5,6}\.rar$";
        /// <summary>
        /// The remove all files request.
        /// </summary>
        /// <value>The remove all files request.</value>
        private const string DeleteItemRequest = @"All files of this product will be deleted from disk. Do you really want to do this?";

        /// <summary>
        /// Whether the archives are removed after unpacking
        /// </summary>
        /// <value>Whether the archives are removed.</value>
        bool _removeBackupFiles = true;

        /// <summary>
        /// The queue this item represents; only the two-argument constructor sets it, and its
        /// CurrentDownloader and optional Watermarked downloader are read throughout, so members
        /// reading it need that constructor.
        /// </summary>
        DownloadQueue queue;
        /// <summary>
        /// Used only when deleting, to remove the queue from the manager before its files are
        /// removed.
        /// </summary>
        DownloadManager downloaderManager;

        bool isBusy;
        /// <summary>
        /// Set by StartDownload and cleared by DownloaderStateChanged on most transitions; while it
        /// is set, further start and pause clicks are ignored.
        /// </summary>
        bool startRequested;
        /// <summary>
        /// True only while the pause thread is inside queue.Pause, so a second pause click in that
        /// window is dropped.
        /// </summary>
        bool pauseRequested;

        public string InstrumentName => queue.InstrumentName;


        /// <summary>
        /// Holds the text "Hidden" or "Visible"; written by StartDownload, DownloaderStateChanged
        /// and Unpack.
        /// </summary>
        string fileNameVisibility = "Hidden";
        public string FileNameVisibility
        {
            get { return fileNameVisibility; }
            set
            {
                fileNameVisibility = value;
                RaisePropertyChanged("FileNameVisibility");
            }
        }

        string fileName;
        /// <summary>
        /// Normally the current downloader's file name; Unpack replaces it with a wait message
        /// until the next state change sets it again.
        /// </summary>
        public string FileName
        {
            get { return fileName; }
            private set
            {
                fileName = value;
                RaisePropertyChanged("FileName");
            }
        }

        /// <summary>
        /// Read when Unpack is started and passed as isRemoveArchive, so changing it during an
        /// unpack affects only later runs.
        /// </summary>
        public bool RemoveBackupFiles
        {
            get => _removeBackupFiles;
            set
            {
                _removeBackupFiles = value;
                RaisePropertyChanged(nameof(RemoveBackupFiles));
            }
        }

        /// <summary>
        /// Path of the current downloader only; the watermarked file's path is not reflected here.
        /// </summary>
        public string FullPath => queue.CurrentDownloader.FilePath;
        /// <summary>
        /// Rounds down, so 99.9 shows as 99 and 100 appears only once TotalProgress reaches 100.
        /// </summary>
        public int Progress => (int)Math.Floor(queue.TotalProgress);

        ItemState state;
        public ItemState State
        {
            get { return state; }
            set
            {
                state = value;
                RaisePropertyChanged("State");
            }
        }

        /// <summary>
        /// Raises the notification only on a real change; it is set from background threads in the
        /// pause and delete work.
        /// </summary>
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                if (isBusy != value)
                {
                    isBusy = value;
                    RaisePropertyChanged("IsBusy");
                }
            }
        }

        #region Commands

        public ICommand StartCommand { get; private set; }
        public ICommand PauseCommand { get; private set; }
        public ICommand DeleteCommand { get; private set; }
        public ICommand RestartUnpackingCommand { get; private set; }

        #endregion

        public DownloadQueue Queue
        {
            get { return queue; }
        }
        public string Status
        {
            // Recomputed on every read; the view learns of changes only through the Status
            // notifications raised elsewhere.
            get { return CurrentStatus(); }
        }

        #region Events

        /// <summary>
        /// All three are raised on freshly started threads, so subscribers run off the UI thread.
        /// </summary>
        public event Action Paused;
        public event Action Started;
        public event Action Ended;

        #endregion

        #region DesignConstructor

        /// <summary>
        /// Wires the commands only; queue stays unset, so this form suits design-time use.
        /// </summary>
        public DownloaderViewModel()
        {
            StartCommand = new RelayCommand(StartDownload);
            PauseCommand = new RelayCommand(PauseDownload);
            DeleteCommand = new RelayCommand(DeleteDownload);
            RestartUnpackingCommand = new RelayCommand(RestartUnpacking);
            IsBusy = false;
        }

        /// <summary>
        /// Subscribes first, then replays the current state so a restored queue shows the right
        /// item state without waiting for a new event. Only states other than Finished are
        /// replayed, so constructing never starts an unpack; when both downloaders are finished,
        /// State comes straight from UnpackingSuccessful.
        /// </summary>
        public DownloaderViewModel(DownloadQueue queue, DownloadManager manager) : this()
        {
            this.queue = queue;
            downloaderManager = manager;
            this.queue.StateChanged += DownloaderStateChanged;

            if (this.queue.CurrentDownloader.State != DownloaderState.Finished)
            {
                DownloaderStateChanged(this.queue, this.queue.CurrentDownloader.State);
            }
            else
            {
                if (this.queue.Watermarked != null && this.queue.Watermarked.State != DownloaderState.Finished)
                {
                    DownloaderStateChanged(this.queue, this.queue.Watermarked.State);
                }
                else
                    State = queue.UnpackingSuccessful ? ItemState.Ended : ItemState.UnpackingFailed;
            }
        }

        #endregion

        #region Event Handlers

        private void DownloaderStateChanged(DownloadQueue sender, DownloaderState newState)
        {
            // Maps the reported downloader state to an ItemState, then raises events, updates the
            // file name, and starts unpacking or error reporting.
            switch (newState)
            {
                case DownloaderState.Connecting:
                case DownloaderState.Restarting:
                    // Counts as Working if either downloader is downloading, or if neither is
                    // Paused or Cancaling. Example: current Connecting and watermarked Paused
                    // fails all three tests, so the item shows Paused and startRequested stays
                    // set.
                    if (sender.CurrentDownloader.State == DownloaderState.Downloading || (sender.Watermarked != null && sender.Watermarked.State == DownloaderState.Downloading)
                        || (sender.CurrentDownloader.State != DownloaderState.Paused && sender.CurrentDownloader.State != DownloaderState.Cancaling && (sender.Watermarked == null || (sender.Watermarked.State != DownloaderState.Paused && sender.Watermarked.State != DownloaderState.Cancaling))))
                    {
                        State = ItemState.Working;
                        startRequested = false;
                    }
                    else
                    {
                        State = ItemState.Paused;
                    }
                    break;
                case DownloaderState.Downloading:
                    State = ItemState.Working;
                    startRequested = false;
                    break;
                case DownloaderState.Cancaling:
                case DownloaderState.Paused:
                case DownloaderState.Idle:
                    State = ItemState.Paused;
                    startRequested = false;
                    break;
                case DownloaderState.Finished:
                    // Provisional value; Unpack, started below, moves State to Unpacking and then
                    // to Ended, EndedWithError or UnpackingFailed.
                    State = queue.UnpackingSuccessful ? ItemState.Ended : ItemState.UnpackingFailed;
                    startRequested = false;
                    break;
                case DownloaderState.Error:
                    //avoid dialog box multiple times
                    if (State == ItemState.EndedWithError)
                        return;

                    State = ItemState.EndedWithError;
                    startRequested = false;
                    break;
                default:
                    State = ItemState.Paused;
                    startRequested = false;
                    break;
            }

            // Each event gets its own thread so subscriber work does not hold up this handler.
            if (State == ItemState.Working)
            {
                new Thread(OnStarted).Start();
            }

            if (State == ItemState.Paused)
            {
                new Thread(OnPaused).Start();
            }

            if (State == ItemState.Ended || State == ItemState.EndedWithError || State == ItemState.Unpacking || State == ItemState.UnpackingFailed)
            {
                new Thread(OnEnded).Start();
            }

            RaisePropertyChanged(nameof(Status));

            // Taken from the current downloader, so the watermarked file name is never shown here.
            FileName = Path.GetFileName(queue.CurrentDownloader.FilePath);

            // Hidden only when unpacking failed; every other state shows the name.
            FileNameVisibility = State == ItemState.UnpackingFailed ? "Hidden" : "Visible";

            // Finished starts the unpack with the current RemoveBackupFiles value; the error
            // branch below is skipped.
            if (newState == DownloaderState.Finished)
            {

                Unpack(_removeBackupFiles);

                return;
            }
            else if (newState == DownloaderState.Error)
            {
                // Both downloaders are paused so the other one stops as well when one fails.
                sender.CurrentDownloader.Pause();
                if (sender.Watermarked != null)
                    sender.Watermarked.Pause();

                // Chooses one message: out of disk space on either downloader gives the fixed
                // text; otherwise the current downloader's error message wins, then the
                // watermarked one's; if neither has LastError, nothing is shown. Each dialog is
                // queued on the UI dispatcher because this handler may run on another thread.
                if (sender.CurrentDownloader.LastError is MultiSegmentDownloader.Exceptions.OutOfDiskException ||
                         (sender.Watermarked != null &&
                         sender.Watermarked.LastError is MultiSegmentDownloader.Exceptions.OutOfDiskException))
                {
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                         new Action(() =>
                         {
                             MessageBox.Show(Application.Current.MainWindow, NotEnoughDiskSpaceMessage, MessagesHeader, MessageBoxButton.OK, MessageBoxImage.Error);
                         }));
                }
                else if (sender.CurrentDownloader.LastError is FileLoadException ||
                         sender.CurrentDownloader.LastError is InvalidOperationException)
                {
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                         new Action(() =>
                         {
                             MessageBox.Show(Application.Current.MainWindow, sender.CurrentDownloader.LastError.Message, MessagesHeader, MessageBoxButton.OK, MessageBoxImage.Error);
                         }));
                }
                else if (sender.CurrentDownloader.LastError != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                         new Action(() =>
                         {
                             MessageBox.Show(Application.Current.MainWindow, sender.CurrentDownloader.LastError.Message, MessagesHeader, MessageBoxButton.OK, MessageBoxImage.Error);
                         }));
                }
                else if (sender.Watermarked != null && sender.Watermarked.LastError != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                         new Action(() =>
                         {
                             MessageBox.Show(Application.Current.MainWindow, sender.Watermarked.LastError.Message, MessagesHeader, MessageBoxButton.OK, MessageBoxImage.Error);
                         }));
                }
                return;
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Ignored while a start is pending or the item is already working; queue.Start runs on a
        /// new thread so the command returns at once.
        /// </summary>
        private void StartDownload()
        {
            if (startRequested || State == ItemState.Working)
                return;
            startRequested = true;
            var thread = new Thread(() =>
            {
                FileNameVisibility = "Visible";
                queue.Start();
            });
            thread.Start();
        }

        /// <summary>
        /// Asks for confirmation only while the item is unfinished (working, paused, unpacking);
        /// Cancel, the default button, leaves everything as is. Finished or failed items are
        /// deleted without asking.
        /// </summary>
        private void DeleteDownload()
        {
            if (State != ItemState.Ended && State != ItemState.EndedWithError && State != ItemState.UnpackingFailed)
            {
                var result = MessageBox.Show(Application.Current.MainWindow, DeleteItemRequest, MessagesHeader, MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);

                if (result == MessageBoxResult.OK)
                {
                    // The queue is removed from the manager before its files are deleted, with
                    // IsBusy set for the duration.
                    var thread = new Thread(() =>
                    {
                        IsBusy = true;
                        downloaderManager.DeleteDownload(queue);
                        DeleteDownloadedFiles();
                        IsBusy = false;
                    });
                    thread.Start();
                }
            }
            else
            {
                var thread = new Thread(() =>
                {
                    IsBusy = true;
                    downloaderManager.DeleteDownload(queue);
                    DeleteDownloadedFiles();
                    IsBusy = false;
                });
                thread.Start();
            }
        }

        /// <summary>
        /// Each delete failure is swallowed on its own, so one locked file does not stop the rest
        /// from being removed.
        /// </summary>
        private void DeleteDownloadedFiles()
        {
            // Delete the files on the disk
            foreach (var downloader in queue.DownloaderList)
            {
                if (File.Exists(downloader.FilePath))
                {
                    try { File.Delete(downloader.FilePath); }
                    catch { }
                }

                var purchaseCode = queue.SerialCode;
                // The path depends only on SerialCode, so it is the same on every pass; after the
                // first deletion File.Exists returns false.
                var downloadInprogress = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\dordavo\\Braberel\\Downloader\\Inprogress\\" + purchaseCode;
                if (File.Exists(downloadInprogress))
                {
                    try { File.Delete(downloadInprogress); }
                    catch { }
                }
            }

            // The watermarked file is not part of DownloaderList, so it is removed separately.
            if (queue.Watermarked != null && File.Exists(queue.Watermarked.FilePath))
            {
                try { File.Delete(queue.Watermarked.FilePath); }
                catch { }
            }

        }

        private void PauseDownload()
        {
            // A pause is refused while a start is still pending, so a start and a pause cannot
            // race on the queue.
            if (pauseRequested || startRequested)
                return;
            var thread = new Thread(() =>
            {
                pauseRequested = true;
                IsBusy = true;
                queue.Pause();
                IsBusy = false;
                pauseRequested = false;
            });
            thread.Start();
        }

        /// <summary>
        /// Status is refreshed only while working, because the other status texts do not depend on
        /// transfer progress.
        /// </summary>
        public void UpdateProgress()
        {
            RaisePropertyChanged("Progress");
            RaisePropertyChanged("FileName");

            if (State == ItemState.Working)
            {
                RaisePropertyChanged("Status");
            }
        }

        /// <summary>
        /// Returns an empty string whenever the current downloader is Idle, whatever State says.
        /// While working it gives remaining time, transferred and total sizes and rate, with the
        /// rate cut to a whole number by the cast to long.
        /// </summary>
        private string CurrentStatus()
        {
            if (queue.CurrentDownloader.State != DownloaderState.Idle)
            {
                switch (State)
                {
                    case ItemState.Working:
                        return string.Format("{0} remaining — {1} of {2} ({3}/s)",
                            TimeHelper.ToReadableString(queue.TotalLeft), SizeHelper.ConvertSize(queue.TotalTransfered),
                            SizeHelper.ConvertSize(queue.TotalSize), SizeHelper.ConvertSize((long)queue.Rate));
                    case ItemState.Paused:
                        return string.Format("Paused — {0} of {1}", SizeHelper.ConvertSize(queue.TotalTransfered), SizeHelper.ConvertSize(queue.TotalSize));
                    case ItemState.Ended:
                        return string.Format("Done — {0}", SizeHelper.ConvertSize(queue.TotalSize));
                    case ItemState.UnpackingFailed:
                        return string.Format("Done — {0}. Unpacking failed", SizeHelper.ConvertSize(queue.TotalSize));
                    case ItemState.EndedWithError:
                        return "Failed";
                    case ItemState.Unpacking:
                        return "Unpacking...";
                    default:
                        break;
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Runs on a new thread that first spins until the queue reports IsFinished, then checks
        /// hashes and extracts. The finally block runs on every exit, including the returns in the
        /// catch blocks, so the file name is hidden and Status refreshed after each outcome.
        /// </summary>
        private void Unpack(bool isRemoveArchive = true)
        {
            //File is ok, start unpacking
            var thread = new Thread(() =>
            {
                do { } while (!queue.IsFinished);

                try
                {
                    //Do not remove if unknown error occurs - to allow retry option
                    queue.UnpackingSuccessful = true;

                    FileName = "Please wait (this can take a while)...";
                    FileNameVisibility = "Visible";

                    // A pending window close throws InvalidOperationException, which the matching
                    // catch turns into UnpackingFailed with no dialog; the same applies to any
                    // InvalidOperationException thrown by the steps below.
                    if (DownloaderWindowViewModel.ClosingRequested)
                    {
                        throw new InvalidOperationException();
                    }
                    State = ItemState.Unpacking;
                    StatusChanged();
                    // Every file's hash is checked before any extraction; a mismatch throws
                    // InvalidDataException, which shows its message and ends in EndedWithError.
                    foreach (var downloader in queue.DownloaderList)
                    {
                        CheckHash(downloader.FilePath, downloader.Md5Hash);
                    }
                    var filesToUnpack = queue.GetFileToUnpack();

                    foreach (var file in filesToUnpack)
                    {
                        // For a name such as "lib.rar.001", the extension ".001" is tried first,
                        // then the extension of "lib.rar", which is ".rar".
                        string filenameNoExtension = Path.GetFileNameWithoutExtension(file);
                        //Support for 001, 002 - extension
                        if (ArchiveUnpacker.SupportExtension(Path.GetExtension(file)) || ArchiveUnpacker.SupportExtension(Path.GetExtension(filenameNoExtension)))
                        {
                            ArchiveUnpacker.Default.Unpack(file, false, isRemoveArchive);
                        }
                    }

                    //Unpack watermarked file
                    if (queue.Watermarked != null && ArchiveUnpacker.SupportExtension(Path.GetExtension(queue.Watermarked.FilePath)))
                    {
                        // The watermarked file's hash is checked only when its extension is
                        // supported for unpacking.
                        CheckHash(queue.Watermarked.FilePath, queue.Watermarked.Md5Hash);
                        ArchiveUnpacker.Default.Unpack(queue.Watermarked.FilePath, true, isRemoveArchive);
                    }
                    else
                    {
                        //Open Explorer
                        var firstpath = filesToUnpack.FirstOrDefault();
                        // The folder is opened only when no watermarked archive was unpacked, and
                        // only if there is at least one file to unpack; it uses the first file's
                        // directory.
                        if (!String.IsNullOrEmpty(firstpath))
                        {
                            firstpath = Path.GetDirectoryName(firstpath);
                            ArchiveUnpacker.OpenDirectory(firstpath);
                        }
                    }

                    //Done;
                    State = ItemState.Ended;

                    // Completion is reported only for queues with a serial code.
                    if (!string.IsNullOrEmpty(queue.SerialCode))
                    {
                        PendingDownloadQueueHelper.CheckIsDownloadComplete(queue.SerialCode, queue.DirectoryToSave);
                    }
                }
                catch (InvalidDataException idex)
                {
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                            new Action(() =>
                            {
                                MessageBox.Show(Application.Current.MainWindow, idex.Message, MessagesHeader, MessageBoxButton.OK, MessageBoxImage.Error);
                            }));
                    State = ItemState.EndedWithError;
                    return;
                }
                catch (InvalidOperationException)
                {
                    //do not show any error message when the unpacking failed because of abort
                    queue.UnpackingSuccessful = false;
                    State = ItemState.UnpackingFailed;
                    return;
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                            new Action(() =>
                            {
                                MessageBox.Show(Application.Current.MainWindow, ex.Message, MessagesHeader, MessageBoxButton.OK, MessageBoxImage.Error);
                            }));
                    queue.UnpackingSuccessful = false;
                    State = ItemState.UnpackingFailed;
                    return;
                }
                finally
                {
                    FileNameVisibility = "Hidden";
                    StatusChanged();
                }
            });
            thread.Start();

        }

        /// <summary>
        /// Reuses Unpack with the current RemoveBackupFiles value; since Unpack waits on
        /// queue.IsFinished, the thread proceeds only once the queue reports finished.
        /// </summary>
        private void RestartUnpacking()
        {
            Unpack(_removeBackupFiles);
        }

        /// <summary>
        /// An empty or whitespace hash skips the check; otherwise the file's MD5 must match
        /// ignoring case, so an uppercase and a lowercase hex string of the same digest are equal.
        /// </summary>
        void CheckHash(string filePath, string strFileHash)
        {
            if (!string.IsNullOrWhiteSpace(strFileHash))
            {
                if (!CryptographyHelper.GetMD5GenerateChecksum(filePath).Equals(strFileHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"The file '{filePath}' is corrupted.");
                }
            }
        }

        private void StatusChanged()
        {
            // Lets the view re-read the computed Status text after State changes made outside
            // DownloaderStateChanged.
            RaisePropertyChanged("Status");
        }

        private void OnPaused()
        {
            // The null check lets the event fire safely when nobody has subscribed.
            if (Paused != null)
                Paused();
        }

        private void OnStarted()
        {
            if (Started != null)
                Started();
        }

        private void OnEnded()
        {
            if (Ended != null)
                Ended();
        }

        #endregion
    }
}
