/*
 * Exposes three user settings through ISetting, backed by the application's
 * Properties.Settings.Default. Every getter reads the store directly with no caching. Every setter
 * saves the whole store, so each change is kept at once without a separate save call.
 */
namespace ElneRel.Helpers.SettingsHelper
{
    public class DefaultSettings : ISetting
    {

        public bool LicenseAccepted
        {
            get
            {
                return Properties.Settings.Default.LicenseAccepted;
            }
            set
            {
                // The value is assigned first so that Save writes it.
                Properties.Settings.Default.LicenseAccepted = value;
                Properties.Settings.Default.Save();
            }
        }

        public bool Multithreading
        {
            get
            {
                return Properties.Settings.Default.Multithreading;
            }
            set
            {
                Properties.Settings.Default.Multithreading = value;
                Properties.Settings.Default.Save();
            }
        }
        public long MaximumSpeed
        {
            get
            {
                return Properties.Settings.Default.MaximumSpeed;
            }
            set
            {
                Properties.Settings.Default.MaximumSpeed = value;
                Properties.Settings.Default.Save();
            }
        }
    }
}
