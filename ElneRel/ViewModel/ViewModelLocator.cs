/*
 * Hands out one shared instance each of the downloader and license view models, created on first
 * access through either the static or the instance properties, which return the same objects. The
 * Clear methods call Cleanup on an instance and drop it, so the next access builds a new one. They
 * dereference the instance directly, so each must have been created before it is cleared; Cleanup
 * clears both.
 */
namespace ElneRel.ViewModel
{
    public class ViewModelLocator
    {
        public ViewModelLocator()
        { }

        private static DownloaderWindowViewModel downloaderWindow;
        private static LicenseViewModel _license;

        public static DownloaderWindowViewModel DownloaderWindowStatic
        {
            get
            {
                if (downloaderWindow == null)
                {
                    CreateDownloader();
                }

                return downloaderWindow;
            }
        }

        public static LicenseViewModel LicenseStatic
        {
            get
            {
                if (_license == null)
                {
                    CreateLicense();
                }

                return _license;
            }
        }

        private static void CreateLicense()
        {
            if (_license == null)
            {
                _license = new LicenseViewModel();
            }
        }

        /// <summary>
        /// Instance wrapper around the static property, for bindings that can reach only instance
        /// members.
        /// </summary>
        public DownloaderWindowViewModel DownloaderWindow
        {
            get
            {
                return DownloaderWindowStatic;
            }
        }

        public LicenseViewModel License
        {
            get
            {
                return LicenseStatic;
            }
        }

        public static void ClearDownloader()
        {
            downloaderWindow.Cleanup();
            // Dropping the reference lets the next DownloaderWindowStatic access create a fresh
            // view model.
            downloaderWindow = null;
        }

        public static void ClearLicense()
        {
            _license.Cleanup();
            _license = null;
        }

        public static void CreateDownloader()
        {
            if (downloaderWindow == null)
            {
                downloaderWindow = new DownloaderWindowViewModel();
            }
        }

        public static void Cleanup()
        {
            ClearDownloader();
            ClearLicense();
        }
    }
}
