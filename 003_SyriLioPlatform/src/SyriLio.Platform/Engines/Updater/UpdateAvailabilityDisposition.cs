/*
 * Declares the possible outcomes of checking whether an update is available.
 */
namespace SyriLio.Platform.Engines.Updater
{
    public enum UpdateAvailabilityDisposition
    {
        Unknown,
        Current,
        Available,
        Ineligible,
        ManifestRejected
    }
}
