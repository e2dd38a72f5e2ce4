/*
 * Drives the license prompt: when the license was accepted in an earlier session, the downloader
 * window opens as soon as this view model is created; otherwise ProcessedCommand opens it, records
 * acceptance in the settings and closes the license window.
 */
using System.Windows.Input;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

using ElneRel.Helpers;
using ElneRel.Views;

namespace ElneRel.ViewModel
{
    public sealed class LicenseViewModel : ViewModelBase
    {
        public LicenseViewModel()
        {
            if (SettingsHelper.Settings.Default.LicenseAccepted)
            {
                ShowDownloaderWindow();
            }

            ProcessedCommand = new RelayCommand<System.Windows.Window>(Processed);
        }

        public bool IsLicenseAccepted
        {
            get
            {
                return true;
            }
            set
            {
                SettingsHelper.Settings.Default.LicenseAccepted = value;
            }
        }

        public ICommand ProcessedCommand { get; private set; }

        /// <summary>
        /// The window to close arrives as the command parameter, so the view must pass it when
        /// invoking ProcessedCommand.
        /// </summary>
        private void Processed(System.Windows.Window window)
        {
            ShowDownloaderWindow();
            this.IsLicenseAccepted = true;
            window.Close();
        }
        public void ShowDownloaderWindow()
        {
            DownloaderWindow downloaderWindow = new DownloaderWindow();
            // Making the new window the MainWindow lets it take over as the main window once the
            // license window is closed.
            System.Windows.Application.Current.MainWindow = downloaderWindow;
            downloaderWindow.Show();
        }
    }
}
