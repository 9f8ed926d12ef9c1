/*
 * Reads a named setting; the bool result reports whether one was found.
 */
namespace Composite.WindowsAzure.Configuration
{
    public interface ISettingsProvider
    {
        bool TryGetSetting(string settingName, out string settingValue);
    }
}
