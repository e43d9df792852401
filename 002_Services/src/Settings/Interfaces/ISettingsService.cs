namespace Services.Settings.Interfaces
{
    /// <summary>
    /// Settings service.
    /// </summary>
    public interface ISettingsService
    {
        /// <summary>
        /// Gets a value indicating whether this instance is support mode.
        /// </summary>
        bool SupportModus { get; }
    }
}
