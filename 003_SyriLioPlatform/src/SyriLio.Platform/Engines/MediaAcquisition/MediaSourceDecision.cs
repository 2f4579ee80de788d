namespace SyriLio.Platform.Engines.MediaAcquisition;

/// <summary>
/// A source decision is product evidence, not a download result. Existing qualified media must outrank acquisition.
/// </summary>
public sealed record MediaSourceDecision(
    bool ReusableMediaAdmitted,
    string? ManagedIsoPath,
    string Detail)
{
    public static MediaSourceDecision Existing(string managedIsoPath)
        => new(true, managedIsoPath, $"Qualified existing Windows 11 media is admitted at {managedIsoPath}; Microsoft Media Creation Tool acquisition is not required.");

    /// <summary>
    /// A blank or whitespace detail falls back to the default message. The path is always null
    /// here, so the admitted flag and the path stay paired.
    /// </summary>
    public static MediaSourceDecision AcquisitionRequired(string detail)
        => new(false, null,
            string.IsNullOrWhiteSpace(detail)
                ? "No qualified reusable Windows 11 media was admitted; Microsoft Media Creation Tool acquisition is required."
                : detail);
}
