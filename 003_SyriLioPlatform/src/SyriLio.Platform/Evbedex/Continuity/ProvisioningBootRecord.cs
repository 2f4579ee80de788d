/*
 * Mutable per-boot record holding the boot number, observation time, start and end checkpoints,
 * the optional route chosen, and free-text outcome and detail.
 */
using System;

namespace SyriLio.Platform.Evbedex.Continuity;

public sealed class ProvisioningBootRecord
{
    public int BootNumber { get; set; }

    public DateTimeOffset BootObservedUtc { get; set; }

    public ProvisioningCheckpoint StartCheckpoint { get; set; }

    public ProvisioningCheckpoint EndCheckpoint { get; set; }

    public ProvisioningRoute? SelectedRoute { get; set; }

    public string Outcome { get; set; }

    public string Detail { get; set; }
}
