namespace ElneRel.Helpers.SettingsHelper
{
    /// <summary>
    /// The user settings the view models read and write.
    /// </summary>
    public interface ISetting
    {
        bool LicenseAccepted { get; set; }

        bool Multithreading { get; set; }

        long MaximumSpeed { get; set; }
    }
}
