/*
 * The application's user settings, kept by the .NET settings store between runs.
 */
using System.Configuration;

namespace ElneRel.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one shared instance so it can be read and written from any
        /// thread. As with any ApplicationSettingsBase, changed values reach the user's settings
        /// file only when Save is called.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// User scope makes each value per user and writable at run time. When no stored value
        /// exists yet, the DefaultSettingValue string is converted to the property's type.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool LicenseAccepted
        {
            // The indexer returns object, so the cast must match the property's type. The key must
            // match the property name, or the settings base finds no such setting.
            get { return (bool)this["LicenseAccepted"]; }
            set { this["LicenseAccepted"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Multithreading
        {
            get { return (bool)this["Multithreading"]; }
            set { this["Multithreading"] = value; }
        }

        /// <summary>
        /// Speed limit in KB a second; 0 means no limit.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public long MaximumSpeed
        {
            get { return (long)this["MaximumSpeed"]; }
            set { this["MaximumSpeed"] = value; }
        }

        /// <summary>
        /// Unlike the three settings above, this one is not part of ISetting.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool RemoveBackupFiles
        {
            get { return (bool)this["RemoveBackupFiles"]; }
            set { this["RemoveBackupFiles"] = value; }
        }
    }
}
