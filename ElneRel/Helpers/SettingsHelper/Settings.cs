/*
 * Creates one shared DefaultSettings on first access and reuses it.
 */
namespace ElneRel.Helpers.SettingsHelper
{
    public class Settings
    {
        private static ISetting _default;
        public static ISetting Default => _default ?? (_default = new DefaultSettings());
    }
}
