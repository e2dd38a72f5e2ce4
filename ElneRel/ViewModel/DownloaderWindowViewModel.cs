/*
 * Drives the download window. It turns serial codes into server product lookups, and then into
 * download queues in a shared DownloadManager. Codes come from the user, from an activation URI or
 * from the pending list, and the queues are mirrored as DownloaderViewModel items. Lookups run on
 * separate STA threads, and dialogs and collection changes are pushed back to the UI thread
 * through InvokeInMainThread, which only acts once UIThread has been captured in the constructor.
 * Two timers run alongside: one refreshes progress and the taskbar each second, the other cycles
 * server-supplied bubble messages. The chosen target folder is kept in the current user's registry
 * and reused between dialogs, and closing waits until no download is connecting or transferring,
 * then saves state and shuts the app down.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Taskbar;
using WinForms = System.Windows.Forms;
using ElneRel.Common;
using ElneRel.Dialogs.MessageBox;
using ElneRel.Helpers;
using ElneRel.Models;
using UnrarApplication;
using System.Reflection;
using Timer = System.Timers.Timer;

namespace ElneRel.ViewModel
{
  public class DownloaderWindowViewModel : ViewModelBase
  {
    /// <summary>
    /// Fires every second on a thread-pool thread to refresh item progress and the taskbar; it is
    /// closed in the shutdown sequence started by OnClose.
    /// </summary>
    private readonly Timer progressUpdateTimer;

    private string serial = string.Empty;

    private ObservableCollection<DownloaderViewModel> downloaders;
    private ObservableCollection<PendingDownloaderViewModel> pendingDownloaders;

    private readonly DownloadManager downloaderManager;

    /// <summary>
    /// Defaults to true, but the constructor overwrites it from saved settings before any
    /// downloader exists.
    /// </summary>
    private bool _removeBackupFiles = true;

    /// <summary>
    /// Static and never reset, so once a close has started, OnClose cancels every later close
    /// attempt.
    /// </summary>
    public static bool ClosingRequested;

    private const string CantGetProductMessage = "Can't get product url with specified serial code.";
    private const string PleaseWaitMessage = "Getting information from server. Please, wait.";
    private const string SameProductsMessage = "Instruments are already downloading:";

    /// <summary>
    /// Captured in the constructor; until it is set, InvokeInMainThread drops every action.
    /// CheckFreeSpace also uses it to find the dispatcher for its warning prompt.
    /// </summary>
    private Thread UIThread { get; set; }

    private MessagesHelper MessagesHelper { get; set; }

    /// <summary>
    /// Per-user registry key read by GetLastSelectedFolder and written by SaveLastSelectedFolder.
    /// The folder picked in one dialog becomes the starting folder of the next and, for downloads
    /// started without a dialog, the actual target.
    /// </summary>
    private const string LastSelectedFolderRegistryEntryPath = @"Software\dordaVo\Braberel\Downloader";

    #region Commands

    public ICommand DownloadCommand { get; private set; }
    public ICommand DownloadAllCommand { get; private set; }
    public ICommand OnCloseCommand { get; private set; }
    public ICommand ClearListCommand { get; private set; }

    #endregion

    #region Properties

    private bool _isBusy;
    public bool IsBusy
    {
      get
      {
        return this._isBusy;
      }
      set
      {
        this._isBusy = value;
        this.RaisePropertyChanged("IsBusy");
      }
    }

    private readonly Timer textRotationTimer;

    private string _helpInstructions = string.Empty;

    private TimeSpan bubbleShowTime;

    private string bubbleMessageText = string.Empty;
    public string BubbleMessageText
    {
      get
      {
        return this.bubbleMessageText;
      }
      set
      {
        this.bubbleMessageText = value;
        this.RaisePropertyChanged("BubbleMessageText");
      }
    }

    public TimeSpan BubbleShowTime
    {
      get
      {
        return this.bubbleShowTime;
      }
      set
      {
        this.bubbleShowTime = value;
        this.RaisePropertyChanged("BubbleShowTime");
      }
    }

    public string HelpInstructions
    {
      get
      {
        return _helpInstructions;
      }
      set
      {
        this._helpInstructions = value;
        this.RaisePropertyChanged("HelpInstructions");
      }
    }

    public string Serial
    {
      get
      {
        return this.serial;
      }
      set
      {
        this.serial = value;
        this.RaisePropertyChanged("Serial");
      }
    }

    public bool RemoveBackupFiles
    {
      get
      {
        return this._removeBackupFiles;
      }
      // Propagates the flag to every current downloader and persists it at once; the null check
      // matters because the constructor assigns this before the collection is created.
      set
      {
        this._removeBackupFiles = value;
        if (this.downloaders != null && this.downloaders.Any())
        {
          foreach (var d in this.downloaders)
          {
            d.RemoveBackupFiles = value;
          }
        }
        Properties.Settings.Default.RemoveBackupFiles = value;
        Properties.Settings.Default.Save();

        this.RaisePropertyChanged("RemoveBackupFiles");
      }
    }

    private static readonly TimeSpan UpdateBannersInterval = TimeSpan.FromMinutes(30);

    private BitmapImage banner;
    public BitmapImage Banner
    {
      get
      {
        return this.banner;
      }
      set
      {
        this.banner = value;
        this.RaisePropertyChanged("Banner");
      }
    }

    private Uri currentBannerUrl;
    public Uri BannerUrl
    {
      get
      {
        return this.currentBannerUrl;
      }
      set
      {
        this.currentBannerUrl = value;
        this.RaisePropertyChanged("BannerUrl");
      }
    }

    private bool serialFocused;
    public bool SerialFocused
    {
      get
      {
        return this.serialFocused;
      }
      set
      {
        this.serialFocused = value;
        this.RaisePropertyChanged("SerialFocused");
      }
    }

    public bool Multithreading { get; set; }

    public string MaximumRateText { get; set; }

    private long maximumRate;

    public long MaximumRate
    {
      get
      {
        return this.maximumRate;
      }
      // Zero means no limit and is shown as "Maximum". Otherwise the value is multiplied by 1024
      // before formatting, so it is treated as kilobytes per second: 512 is formatted as 524,288
      // bytes followed by "/s". The limit is then split across working downloaders and handed to
      // the manager, so downloaderManager must exist before this setter runs.
      set
      {
        this.maximumRate = value;

        this.MaximumRateText = string.Format("Download Speed — {0}", this.maximumRate == 0 ? "Maximum" : SizeHelper.ConvertSize(this.maximumRate * 1024) + "/s");
        this.RaisePropertyChanged("MaximumRateText");

        this.RedefineMaxRate();

        this.downloaderManager.MaximumRate = this.maximumRate;
      }
    }

    /// <summary>
    /// Signature used to call ShowDiskSpaceWarning through the UI dispatcher and get its bool
    /// answer back.
    /// </summary>
    private delegate bool ShowMessageDelegate(Product product);

    public ObservableCollection<DownloaderViewModel> Downloaders
    {
      get
      {
        return this.downloaders;
      }
      private set
      {
        this.downloaders = value;
        this.RaisePropertyChanged("Downloaders");
      }
    }

    public ObservableCollection<PendingDownloaderViewModel> PendingDownloaders
    {
      get
      {
        return this.pendingDownloaders;
      }
      private set
      {
        this.pendingDownloaders = value;
        this.RaisePropertyChanged("PendingDownloaders");
      }
    }

    /// <summary>
    /// Returned as a visibility string; nothing raises its change notification automatically, so
    /// code that changes pendingDownloaders raises "DownloadAllVisibility" by hand.
    /// </summary>
    public string DownloadAllVisibility
    {
      get
      {
        return this.pendingDownloaders != null && this.pendingDownloaders.Count > 0 ? "Visible" : "Hidden";
      }
    }

    #endregion

    public DownloaderWindowViewModel()
    {
      if (!this.IsInDesignMode)
      {
        // Assigned first, while downloaders is still null, so the setter only writes the saved
        // value back to settings.
        this.RemoveBackupFiles = Properties.Settings.Default.RemoveBackupFiles;

        // Init commands
        this.DownloadCommand = new RelayCommand(this.Download);
        this.DownloadAllCommand = new RelayCommand(this.DownloadAll);
        this.OnCloseCommand = new RelayCommand<CancelEventArgs>((args) => { this.OnClose(args); });
        this.ClearListCommand = new RelayCommand(this.ClearList);

        this.Downloaders = new ObservableCollection<DownloaderViewModel>();
        this.PendingDownloaders = PendingDownloadQueueHelper.GetPendingDownloadCollection(this.DownloadPending);

        this.downloaderManager = new DownloadManager(2000);

        this.downloaderManager.CollectionChanged += new NotifyCollectionChangedEventHandler(this.DownloadersChanged);
        this.downloaderManager.QueueAdding += new DownloadManager.QueueAddingEventHandler(this.CheckFreeSpace);

        // At this point maximumRate is still zero; the saved limit is applied through the property
        // further down, which also updates the manager.
        this.downloaderManager.MaximumRate = this.MaximumRate;

        this.progressUpdateTimer = new Timer(1000);
        this.progressUpdateTimer.Elapsed += this.ProgressUpdateTimerElapsed;
        this.progressUpdateTimer.Enabled = true;

        this.textRotationTimer = new Timer();
        this.textRotationTimer.Elapsed += this.ShowRotationText;
        // Created disabled; StartTextRotation enables it only when there is at least one
        // downloader.
        this.textRotationTimer.Enabled = false;

          // Queues the manager already holds at startup get view models and rate-splitting
          // handlers here, since they arrive through no collection event.
          lock (this.downloaders)
          {
              this.downloaders.AddRange(
                this.downloaderManager.Queues.Select(downloader => new DownloaderViewModel(downloader, this.downloaderManager) { RemoveBackupFiles = RemoveBackupFiles }));
              foreach (var downloader in this.downloaders)
              {
                  downloader.Paused += this.RedefineMaxRate;
                  downloader.Started += this.RedefineMaxRate;
                  downloader.Ended += this.RedefineMaxRate;
              }
          }
       
        // Must run before anything relies on InvokeInMainThread; actions marshaled earlier are
        // ignored.
        this.UIThread = Thread.CurrentThread;

        this.MessagesHelper = MessagesHelper.Load();
        // Runs before the activation URI is read, so the messages request is made with the
        // still-empty Serial.
        this.InitHelpInstructions();

        if (this.downloaders.Any())
        {
          this.StartTextRotation();
        }

        // Goes through the setter so the limit text, the per-downloader split and the manager
        // limit all reflect the saved speed.
        this.MaximumRate = SettingsHelper.Settings.Default.MaximumSpeed;
        this.RaisePropertyChanged("MaximumRate");

        this.MaximumRateText = string.Format("Download Speed — {0}", this.maximumRate == 0 ? "Maximum" : SizeHelper.ConvertSize(this.maximumRate * 1024) + "/s");
        this.RaisePropertyChanged("MaximumRateText");


        this.Multithreading = SettingsHelper.Settings.Default.Multithreading;
        this.RaisePropertyChanged("Multithreading");

        // Handles a URI passed at start-up; later URIs arrive through ActivationUriChanged.
        this.SetSerialFromActivationUri();

        ((App)Application.Current).ActivationUriChanged += this.OnActivationUriChanged;
      }
    }

    private void SetSerialFromActivationUri()
    {
      if (!string.IsNullOrWhiteSpace(App.ActivationUri))
      {
        // Toggling false then true gives the binding a real change, so focus is reapplied even
        // when it was already true.
        this.SerialFocused = false;
        this.Serial = App.ActivationUri.Split(new string[] { "//" }, StringSplitOptions.None)[1].Trim('/');
        this.SerialFocused = true;

        if (string.IsNullOrEmpty(this.Serial))
        {
          this.PendingDownloaders = PendingDownloadQueueHelper.GetPendingDownloadCollection(this.DownloadPending);
          this.RaisePropertyChanged("PendingDownloaders");
          this.RaisePropertyChanged("DownloadAllVisibility");
          return;
        }

        this.InvokeInMainThread(() =>
        {
          var serialCodes = Serial.Split(new string[] { "&" }, StringSplitOptions.None);

          using (var folderDialog = new WinForms.FolderBrowserDialog())
          {
            folderDialog.SelectedPath = GetLastSelectedFolder();

            if (folderDialog.ShowDialog(new WindowWrapper(Application.Current.MainWindow)) == WinForms.DialogResult.OK)
            {
              SaveLastSelectedFolder(folderDialog.SelectedPath);
              // DownloadWithDialog reads Serial and then clears it, so Serial is set for each code
              // just before the call.
              foreach (var code in serialCodes)
              {
                Serial = code;
                DownloadWithDialog(false);
              }
            }
          }
        });
      }
    }

    private void OnActivationUriChanged(object sender, EventArgs e)
    {
      this.SetSerialFromActivationUri();

      Application.Current.MainWindow.Activate();
    }

    /// <summary>
    /// Runs on a timer thread. The next interval is the configured delay plus one show time per
    /// message: a 60 s delay, 5 s show time and 3 messages give 75,000 ms. Each message is shown in
    /// turn while the thread sleeps for its show time, so one pass blocks this thread for count ×
    /// show time.
    /// </summary>
    private void ShowRotationText(object sender, ElapsedEventArgs e)
    {
      var rotationTexts = this.MessagesHelper.Messages.RotatingMessages;

      textRotationTimer.Interval = TimeSpan.FromSeconds(this.MessagesHelper.Messages.Delay).TotalMilliseconds + rotationTexts.Count * TimeSpan.FromSeconds(this.MessagesHelper.Messages.ShowTime).TotalMilliseconds;
      foreach (var text in rotationTexts)
      {
        this.BubbleShowTime = TimeSpan.FromSeconds(this.MessagesHelper.Messages.ShowTime);
        this.BubbleMessageText = text;

        Thread.Sleep(TimeSpan.FromSeconds(this.MessagesHelper.Messages.ShowTime));
      }
    }

    /// <summary>
    /// A 1 ms interval makes the first pass start almost at once; calling again while enabled
    /// changes nothing, so a running rotation keeps its schedule.
    /// </summary>
    private void StartTextRotation()
    {
      if (this.textRotationTimer.Enabled)
      {
        return;
      }
      this.textRotationTimer.Interval = 1;
      this.textRotationTimer.Enabled = true;
    }

    private void StartTextRotation(TimeSpan after)
    {
      if (this.textRotationTimer.Enabled)
      {
        return;
      }
      this.textRotationTimer.Interval = after.TotalMilliseconds;
      this.textRotationTimer.Enabled = true;
    }

    private void StopTextRotation()
    {
      this.textRotationTimer.Enabled = false;
    }

    /// <summary>
    /// Manager collection events may come from any thread, so the update is marshaled to the UI
    /// thread, where the bound collection lives. Added queues are wrapped in new view models, while
    /// removed ones are filtered out by their Queue and the list is rebuilt. Other actions are
    /// ignored.
    /// </summary>
    private void DownloadersChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      this.InvokeInMainThread(() =>
      {
        switch (e.Action)
        {
          case NotifyCollectionChangedAction.Add:
            lock (this.downloaders)
            {
              this.downloaders.AddRange(e.NewItems.Cast<DownloadQueue>().Select(t => new DownloaderViewModel(t, this.downloaderManager)));
              foreach (var downloader in this.downloaders)
              {
                downloader.Paused += this.RedefineMaxRate;
                downloader.Started += this.RedefineMaxRate;
                downloader.Ended += this.RedefineMaxRate;
              }
            }
            this.StartTextRotation();
            break;

          case NotifyCollectionChangedAction.Remove:
            lock (this.downloaders)
            {
              var remaining = this.downloaders.Where(t => !e.OldItems.Cast<DownloadQueue>().Contains(t.Queue)).ToList();
              this.downloaders.Clear();
              this.downloaders.AddRange(remaining);

              // With nothing left, the bubble rotation stops; otherwise the speed limit is
              // re-split among the remaining working items.
              if (!this.downloaders.Any())
              {
                this.StopTextRotation();
              }
              else
              {
                this.RedefineMaxRate();
              }
            }
            break;
        }
      });
    }

    private void ProgressUpdateTimerElapsed(object sender, ElapsedEventArgs e)
    {
      // ToList takes a snapshot, so the collection can change on the UI thread while progress is
      // refreshed here.
      this.Downloaders.ToList().ForEach(t => t.UpdateProgress());
      this.InvokeInMainThread(this.UpdateStatusBarProgress);
    }

    /// <summary>
    /// Sets the Windows taskbar progress to the average of the queue progress values. All-finished
    /// shows as paused, any error as error, otherwise normal. Every exception is swallowed, so a
    /// taskbar failure never reaches the timer.
    /// </summary>
    private void UpdateStatusBarProgress()
    {
      try
      {
        if (!TaskbarManager.IsPlatformSupported)
          return;

        if (downloaderManager.Queues.Count == 0)
        {
          TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.NoProgress);
          return;
        }

        // The cast applies to the sum and integer division follows: queues at 50 and 75 give 125 /
        // 2 = 62.
        var totalProgress = (int)downloaderManager.Queues.Sum(t => t.TotalProgress) / downloaderManager.Queues.Count;

        TaskbarManager.Instance.SetProgressValue(totalProgress, 100);

        // Checked before the error test, so when every queue has finished the paused state wins.
        if (downloaderManager.Queues.Count(t => t.CurrentDownloader.State == MultiSegmentDownloader.Downloader.DownloaderState.Finished) == downloaderManager.Queues.Count)
        {
          TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.Paused);
          return;
        }

        if (downloaderManager.Queues.Any(t => t.CurrentDownloader.State == MultiSegmentDownloader.Downloader.DownloaderState.Error))
        {
          TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.Error);
          return;
        }

        TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.Normal);
      }
      catch { }
    }

    /// <summary>
    /// Starts one entry from the pending list. With needToShowDialog false no dialog appears, and
    /// the folder is the last one stored in the registry, which DownloadAll has just saved. The
    /// lookup runs on an STA thread with its own dialog turned off, and the entry is removed from
    /// the list by matching serial code.
    /// </summary>
    private void DownloadPending(string serialCode, bool needToShowDialog = true)
    {
      using (var folderDialog = new WinForms.FolderBrowserDialog())
      {
        folderDialog.SelectedPath = GetLastSelectedFolder();

        if (!needToShowDialog ||
            folderDialog.ShowDialog(new WindowWrapper(Application.Current.MainWindow)) == WinForms.DialogResult.OK)
        {
          this.SaveLastSelectedFolder(folderDialog.SelectedPath);
          // A 100-minute show time keeps the wait message up until ThreadedDownload replaces or
          // clears it.
          this.BubbleShowTime = TimeSpan.FromMinutes(100);
          this.BubbleMessageText = PleaseWaitMessage;

          var thread = new Thread(() => this.ThreadedDownload(serialCode, false));
          // STA is set because ThreadedDownload can open message boxes from this thread.
          thread.SetApartmentState(ApartmentState.STA);
          thread.Start();

          this.Serial = string.Empty;

          var index =
            pendingDownloaders.IndexOf(
              pendingDownloaders.FirstOrDefault(p => p.SerialCode == serialCode));

          pendingDownloaders.RemoveAt(index);

          this.RaisePropertyChanged("PendingDownloaders");

          this.RaisePropertyChanged("DownloadAllVisibility");
        }
      }
    }

    /// <summary>
    /// Reads and trims Serial before clearing it, so the text box empties as soon as the request
    /// starts; the lookup and any folder dialog happen on the new thread.
    /// </summary>
    private void DownloadWithDialog(bool needToShowDialog = true)
    {
      this.BubbleShowTime = TimeSpan.FromMinutes(100);
      this.BubbleMessageText = PleaseWaitMessage;

      string serialCode = this.Serial.Trim();

      var thread = new Thread(() => this.ThreadedDownload(serialCode, needToShowDialog));
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();

      this.Serial = string.Empty;
    }

    private void Download()
    {
      this.DownloadWithDialog();
    }

    /// <summary>
    /// Copies the serial codes first, because DownloadPending removes entries from
    /// pendingDownloaders during this loop. One folder dialog covers all of them.
    /// </summary>
    private void DownloadAll()
    {
      var serials = this.pendingDownloaders.Select(p => p.SerialCode).ToList();

      using (var folderDialog = new WinForms.FolderBrowserDialog())
      {
        folderDialog.SelectedPath = GetLastSelectedFolder();

        if (folderDialog.ShowDialog(new WindowWrapper(Application.Current.MainWindow)) == WinForms.DialogResult.OK)
        {
          SaveLastSelectedFolder(folderDialog.SelectedPath);
          foreach (var serial in serials)
          {
            this.DownloadPending(serial, false);
          }
        }
      }
    }

    /// <summary>
    /// Registry failures are ignored; the next dialog then starts from the earlier or default
    /// folder.
    /// </summary>
    private void SaveLastSelectedFolder(string folderPath)
    {
      try
      {
        using var key = Registry.CurrentUser.CreateSubKey(LastSelectedFolderRegistryEntryPath);
        key.SetValue("lastSelectedFolder", folderPath);
      }
      catch (Exception)
      {

      }
    }

    /// <summary>
    /// Falls back to the user's documents folder when the key does not exist or cannot be read; if
    /// the key exists without the value, GetValue yields null.
    /// </summary>
    private string GetLastSelectedFolder()
    {
      string lastSelectedFolder;

      try
      {
        using var key = Registry.CurrentUser.OpenSubKey(LastSelectedFolderRegistryEntryPath);
        if (key != null)
        {
          lastSelectedFolder = (string)key.GetValue("lastSelectedFolder");
        }
        else
        {
          lastSelectedFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        }
      }
      catch (Exception)
      {
        lastSelectedFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
      }

      return lastSelectedFolder;
    }

    /// <summary>
    /// Runs on a worker thread and asks the server for the products behind a serial code, sending
    /// the OS and app version. If no products come back but a server message does, that message is
    /// shown and the method stops. No products and no message, or any request failure, ends in the
    /// generic cannot-get-product box. A message that comes with products is shown instead of
    /// downloading.
    /// </summary>
    private void ThreadedDownload(string serialCode, bool needToShowDialog = true)
    {
      string appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
      string osVersion = OSInfo.FullName;

      I8DioServerAPI api = new _dordaVoServerAPI();

      // Get product url

      ProductsData data;

      try
      {
        data = api.GetProductData(serialCode, osVersion, appVersion);

        if (data == null || data.Products == null || data.Products.Count == 0)
        {
          if (data != null && data.Message != null)
          {
            Dialogs.MessageBox.MessageBox.ShowDialog(data.Message.Subject, data.Message.Body, "OK", System.Drawing.SystemIcons.Information.ToBitmap());
            return;
          }
          else
          {
            // Caught by the handler below, which shows the same text in a standard message box.
            throw new Exception(CantGetProductMessage);
          }
        }
      }
      catch (Exception)
      {
        // Clears the 100-minute wait bubble before reporting the error.
        this.BubbleMessageText = string.Empty;
        this.InvokeInMainThread(() => WinForms.MessageBox.Show(new WindowWrapper(Application.Current.MainWindow), CantGetProductMessage, @"Braberel", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Asterisk));

        return;
      }

      if (data.Message == null)
      {
        // Download
        this.InvokeInMainThread(() =>
        {
          using (var folderDialog = new WinForms.FolderBrowserDialog())
          {
            folderDialog.SelectedPath = GetLastSelectedFolder();

            if (!needToShowDialog ||
                folderDialog.ShowDialog(new WindowWrapper(Application.Current.MainWindow)) == WinForms.DialogResult.OK)
            {
              SaveLastSelectedFolder(folderDialog.SelectedPath);
              var defaultSaveFolder = folderDialog.SelectedPath;

              // Products already downloading into this folder are split off and only listed to the
              // user; the rest are queued.
              var sameDownloads = this.downloaderManager.GetSameDownloads(data.Products, defaultSaveFolder).ToList();

              var differentProducts = data.Products.Except(sameDownloads);

              if (differentProducts.Any())
              {
                this.AddDownloaders(differentProducts, defaultSaveFolder, serialCode);
              }

              if (sameDownloads.Any())
              {
                var sb = new StringBuilder(SameProductsMessage);
                sb.AppendLine();
                sb.AppendLine();
                sb.Append(string.Join(Environment.NewLine, sameDownloads.Select(t => t.Name).ToArray()));

                WinForms.MessageBox.Show(new WindowWrapper(Application.Current.MainWindow), sb.ToString(), @"Braberel", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Asterisk);
              }
            }
          }
        });
      }
      else
      {
        Dialogs.MessageBox.MessageBox.ShowDialog(data.Message.Subject, data.Message.Body, "OK", System.Drawing.SystemIcons.Information.ToBitmap());
      }
    }

    /// <summary>
    /// Queues the products in the manager under the serial code, lets the manager switch their
    /// state on the UI thread, and records the number of new queues in the pending helper. Returns
    /// true only when at least one queue was created; an exception is shown in an error box and
    /// yields false.
    /// </summary>
    private bool AddDownloaders(IEnumerable<Product> products, string path, string serialCode)
    {
      bool result;

      try
      {
        var queues = this.downloaderManager.AddDownloads(products.ToList(), path, serialCode, 1, true).ToList();

        this.InvokeInMainThread(() => downloaderManager.ChangeStateAfterAdding(queues));

        PendingDownloadQueueHelper.AddToInprogress(serialCode, queues.Count);

        result = queues.Count > 0;
      }
      catch (Exception ex)
      {
        result = false;

        this.InvokeInMainThread(() => WinForms.MessageBox.Show(new WindowWrapper(Application.Current.MainWindow), ex.Message, "Braberel", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Error));
      }

      return result;
    }

    #region Helpers

    /// <summary>
    /// True when no queue's current downloader, nor its watermarked downloader if present, is
    /// connecting or downloading; an empty list counts as ready.
    /// </summary>
    private bool AllReady()
    {
      return !this.Downloaders.Select(d => d.Queue).Any(
        q => q.CurrentDownloader.State == MultiSegmentDownloader.Downloader.DownloaderState.Connecting ||
             q.CurrentDownloader.State == MultiSegmentDownloader.Downloader.DownloaderState.Downloading ||
             (q.Watermarked != null &&
              (q.Watermarked.State == MultiSegmentDownloader.Downloader.DownloaderState.Connecting ||
               q.Watermarked.State == MultiSegmentDownloader.Downloader.DownloaderState.Downloading)));
    }

    #endregion

    /// <summary>
    /// The first close sets the flag, also published in AppDomain data as "ClosingRequested", and
    /// cancels the close with the busy state shown if transfers are active. A background thread
    /// polls every 500 ms until AllReady, then saves settings and cancels any unpacking, marking
    /// those items failed. It then pauses and saves the manager, closes both timers and shuts the
    /// application down. Later close requests are cancelled while this runs.
    /// </summary>
    private void OnClose(CancelEventArgs args)
    {
      if (ClosingRequested)
      {
        args.Cancel = true;
        return;
      }

      ClosingRequested = true;
      AppDomain.CurrentDomain.SetData("ClosingRequested", true);

      // When everything is already ready the close is not cancelled, but the thread below still
      // runs the same save and shutdown steps.
      if (!this.AllReady())
      {
        args.Cancel = true;
        IsBusy = true;
      }

      new Thread(() =>
      {
        while (true)
        {
          if (this.AllReady())
          {
            break;
          }

          Thread.Sleep(500);
        }

        // Save state

        this.SaveState();

        var unpackingDownloaders = this.downloaders.Where(d => d.State == ItemState.Unpacking).ToList();

        if (unpackingDownloaders.Count > 0)
        {
          // Items cut off mid-unpack are marked failed, so they are not recorded as successfully
          // unpacked.
          ArchiveUnpacker.Default.CancelUnpacking();

          foreach (var downloaderViewModel in unpackingDownloaders)
          {
            downloaderViewModel.Queue.UnpackingSuccessful = false;
            downloaderViewModel.State = ItemState.UnpackingFailed;
          }
        }

        this.downloaderManager.PauseAll();
        this.downloaderManager.SaveState();

        progressUpdateTimer.Close();
        textRotationTimer.Close();

        this.InvokeInMainThread(() => Application.Current.Shutdown());
      }).Start();
    }

    /// <summary>
    /// Only copies the two values into the settings object; no Save call is made here.
    /// </summary>
    public void SaveState()
    {
      SettingsHelper.Settings.Default.Multithreading = this.Multithreading;
      SettingsHelper.Settings.Default.MaximumSpeed = this.MaximumRate;
    }

    private void ClearList()
    {
      this.downloaderManager.DeleteAllFinished();
    }

    /// <summary>
    /// Runs the action synchronously on the application dispatcher. Does nothing for a null action
    /// or before UIThread is captured, and swallows any exception, so callers never see a failure.
    /// </summary>
    void InvokeInMainThread(Action action, object[] args = null)
    {
      if (action == null || this.UIThread == null)
      {
        return;
      }

      try
      {
        Application.Current.Dispatcher.Invoke(action, args);
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Handler for the manager's QueueAdding event; it compares free space on the target drive root
    /// with the product size. Below the size, it reports an error and returns false. Below 2.35
    /// times the size (size plus 1.35 × size), it asks the user on the UI thread. For a 10 GB
    /// product, 20 GB free triggers the prompt, while 24 GB passes silently.
    /// </summary>
    private bool CheckFreeSpace(Product product, string pathToSave)
    {
      var root = Path.GetPathRoot(pathToSave);

      var info = new DriveInfo(root);

      if (info.AvailableFreeSpace < product.TotalSize)
      {
        this.InvokeInMainThread(() => WinForms.MessageBox.Show(
          new WindowWrapper(Application.Current.MainWindow),
          string.Format("You have not enough disk space to download the \"{0}\".", product.Name),
          @"Braberel",
          WinForms.MessageBoxButtons.OK,
          WinForms.MessageBoxIcon.Error,
          WinForms.MessageBoxDefaultButton.Button1
          ));

        return false;
      }

      if (info.AvailableFreeSpace < product.TotalSize + product.TotalSize * 1.35)
      {
        // The dispatcher is taken from the captured UI thread, so the OK/Cancel box runs there and
        // its answer comes back to this thread.
        return (bool)System.Windows.Threading.Dispatcher.FromThread(UIThread).Invoke(new ShowMessageDelegate(this.ShowDiskSpaceWarning), product);
      }

      return true;
    }

    /// <summary>
    /// Cancel returns false and also stops the bubble rotation; OK returns true.
    /// </summary>
    private bool ShowDiskSpaceWarning(Product product)
    {
      if (WinForms.MessageBox.Show(
        new WindowWrapper(Application.Current.MainWindow),
        string.Format("You may be having not enough disk space to unpack the \"{0}\" after downloading.", product.Name),
        @"Braberel",
        WinForms.MessageBoxButtons.OKCancel,
        WinForms.MessageBoxIcon.Exclamation,
        WinForms.MessageBoxDefaultButton.Button1) == WinForms.DialogResult.Cancel)
      {
        this.StopTextRotation();
        return false;
      }
      return true;
    }

    /// <summary>
    /// Divides the limit evenly among working items only, using integer division, so 1000 over 3
    /// items gives 333 each. A zero limit gives each item zero, and with no working items nothing
    /// is divided.
    /// </summary>
    private void RedefineMaxRate()
    {
      var downloadingDownloaders = this.Downloaders.Where(d => d.State == ItemState.Working).ToArray();

      foreach (var downloaderViewModel in downloadingDownloaders)
      {
        downloaderViewModel.Queue.MaximumRate = this.MaximumRate / downloadingDownloaders.Length;
      }
    }

    /// <summary>
    /// Loads help text and bubble messages from the server. The text loses its surrounding quotes,
    /// literal "\r\n" sequences become line breaks, and every "\n" becomes the platform newline.
    /// Escaped quotes become plain quotes, and the app version is appended even when no text
    /// arrived. A failure skips every later step, so the help text or the messages stay unchanged.
    /// </summary>
    private void InitHelpInstructions()
    {
      try
      {
        _dordaVoServerAPI api = new _dordaVoServerAPI();

        string helpInstructions = api.GetHelpInstructions();

        if (!string.IsNullOrWhiteSpace(helpInstructions))
        {
          helpInstructions = helpInstructions.TrimStart('"').TrimEnd('"');
          helpInstructions = helpInstructions.Replace("\\r\\n", "\n").Replace("\n", Environment.NewLine);

          helpInstructions = helpInstructions.Replace("\\\"", "\"");
        }

        Version appVersion = Assembly.GetExecutingAssembly().GetName().Version;

        this.HelpInstructions = helpInstructions + "\n\n\n" + "Version: " + appVersion.ToString();

        this.MessagesHelper.Messages = api.GetMessages(this.Serial);
      }
      catch (Exception)
      {

      }
    }
  }
}
