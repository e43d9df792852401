/*
 * Holds app settings, all set at construction; SupportModus is set to true there and only this
 * class can change it.
 */
using Services.Settings.Interfaces;

namespace Services.Settings
{
    public class SettingsService : ISettingsService
    {
        public bool SupportModus { get; private set; }

        public SettingsService()
        {
            ReadAllSettings();
        }

        private void ReadAllSettings()
        {
            SupportModus = true;
        }
    }
}
