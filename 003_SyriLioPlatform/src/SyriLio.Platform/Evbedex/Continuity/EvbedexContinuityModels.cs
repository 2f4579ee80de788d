/*
 * Holds a mutable record of operational state: launches, sessions, boots, an active mission, a
 * provisioning checkpoint, several restart requirements, two parallel route attempts, OS
 * verification, media validation, network isolation and driver steps. It also holds a WLAN
 * snapshot type that the state embeds twice. Both classes are plain property bags with no
 * behavior. Every member has a public getter and setter, so callers fill in and read all of the
 * state.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyriLio.Platform.Evbedex.Continuity
{
    /// <summary>
    /// Several groups pair a flag or boot number with a nullable UTC timestamp and an evidence
    /// string, so a recorded event keeps both its moment and its supporting text alongside the
    /// flag.
    /// </summary>
    public sealed class EvbedexOperationalState
    {
      /// <summary>
      /// Initialized to 5 on construction, so an instance built without assigning this property
      /// reports version 5.
      /// </summary>
      public int SchemaVersion { get; set; } = 5;

      public DateTimeOffset? FirstLaunchUtc { get; set; }
      public DateTimeOffset? LastLaunchUtc { get; set; }
      public int LaunchCount { get; set; }

      public string? CurrentSessionId { get; set; }
      public string? PreviousSessionId { get; set; }

      /// <summary>
      /// Both clean-completion flags start true, so a freshly constructed instance reads as having
      /// no unclean session until a caller sets one to false.
      /// </summary>
      public bool PreviousSessionCompletedCleanly { get; set; } = true;
      public bool CurrentSessionCompletedCleanly { get; set; } = true;
      public DateTimeOffset? LastCleanShutdownUtc { get; set; }

      public int BootCount { get; set; }
      public DateTimeOffset? LastObservedBootUtc { get; set; }

      public string? ActiveMissionId { get; set; }
      public string? ActiveMissionType { get; set; }
      public DateTimeOffset? MissionStartedUtc { get; set; }

      /// <summary>
      /// This enum is non-nullable, so until it is assigned it holds the enum's zero-valued member
      /// rather than null; it cannot express "nothing recorded" the way the nullable route fields
      /// can.
      /// </summary>
      public ProvisioningCheckpoint ProvisioningCheckpoint { get; set; }
      public DateTimeOffset? CheckpointRecordedUtc { get; set; }
      public bool ResumeRequired { get; set; }
      public string? ResumeReason { get; set; }

      public bool PreSetupServicingRestartRequired { get; set; }
      /// <summary>
      /// Nullable route, so null can stand for no route recorded, which the non-nullable enum
      /// properties cannot represent.
      /// </summary>
      public ProvisioningRoute? PreSetupServicingRestartRoute { get; set; }
      public int? PreSetupServicingRestartObservedBootNumber { get; set; }
      public DateTimeOffset? PreSetupServicingRestartObservedUtc { get; set; }
      public string? PreSetupServicingRestartEvidence { get; set; }
      public DateTimeOffset? PreSetupServicingRestartSatisfiedUtc { get; set; }

      public bool PreSetupRestartGovernorActive { get; set; }
      /// <summary>
      /// Like the checkpoint, this phase defaults to its enum's zero-valued member when never set,
      /// so an inactive governor still reports a phase value.
      /// </summary>
      public PreSetupRestartGovernorPhase PreSetupRestartGovernorPhase { get; set; }
      public string? PreSetupRestartGovernorContinuationStepId { get; set; }
      public string? PreSetupRestartGovernorContinuationCheckpoint { get; set; }
      public ProvisioningRoute? PreSetupRestartGovernorContinuationRoute { get; set; }
      public int? PreSetupRestartGovernorObservedBootNumber { get; set; }
      public DateTimeOffset? PreSetupRestartGovernorObservedUtc { get; set; }
      public int? PreSetupRestartGovernorRequestedBootNumber { get; set; }
      public DateTimeOffset? PreSetupRestartGovernorRequestedUtc { get; set; }
      public DateTimeOffset? PreSetupRestartGovernorReadyUtc { get; set; }
      public DateTimeOffset? PreSetupRestartGovernorSatisfiedUtc { get; set; }
      public string? PreSetupRestartGovernorEvidence { get; set; }

      public bool PreProvisionRestartRequired { get; set; }
      public DateTimeOffset? PreProvisionRestartObservedUtc { get; set; }
      public int? PreProvisionRestartObservedBootNumber { get; set; }
      public string? PreProvisionRestartEvidence { get; set; }
      public string? PreProvisionRestartOwnerActionId { get; set; }
      public int? PreProvisionRestartRequestedBootNumber { get; set; }
      public DateTimeOffset? PreProvisionRestartRequestedUtc { get; set; }
      public DateTimeOffset? PreProvisionRestartSatisfiedUtc { get; set; }
      public string? PreProvisionRestartResolutionEvidence { get; set; }

      /// <summary>
      /// Same WlanConnectionIntent shape as PreProvisionWlanIntent further down; the two snapshots
      /// are separate references and either can be null on its own.
      /// </summary>
      public WlanConnectionIntent? ScanWlanIntentBaseline { get; set; }
      public DateTimeOffset? ScanWlanIntentBaselineRecordedUtc { get; set; }
      public bool ScanPrepareAccepted { get; set; }
      public DateTimeOffset? ScanPrepareAcceptedUtc { get; set; }
      public string? ScanPrepareAcceptanceVerdictId { get; set; }

      public string? MissionEvidenceBookmarkId { get; set; }

      public ProvisioningRoute? ActiveRoute { get; set; }
      /// <summary>
      /// Path A and Path B fields mirror each other one for one: status, attempt count, launch boot
      /// number, last attempt time and failure reason.
      /// </summary>
      public ProvisioningRouteStatus PathAStatus { get; set; }
      public int PathAAttemptCount { get; set; }
      public int? PathALaunchBootNumber { get; set; }
      public DateTimeOffset? PathALastAttemptUtc { get; set; }
      public string? PathAFailureReason { get; set; }

      public ProvisioningRouteStatus PathBStatus { get; set; }
      public int PathBAttemptCount { get; set; }
      public int? PathBLaunchBootNumber { get; set; }
      public DateTimeOffset? PathBLastAttemptUtc { get; set; }
      public string? PathBFailureReason { get; set; }
      public string? LastSetupPath { get; set; }
      public string? LastSetupFailureEvidence { get; set; }
      public DateTimeOffset? LastRouteReconciledUtc { get; set; }

      public string? ExpectedPreRebootOs { get; set; }
      public string? ExpectedPostRebootOs { get; set; }
      public bool Windows11ProvisioningVerified { get; set; }
      public DateTimeOffset? Windows11ProvisioningVerifiedUtc { get; set; }
      public string? VerifiedWindowsProductName { get; set; }
      public int? VerifiedWindowsBuildNumber { get; set; }

      public string? ManagedIsoPath { get; set; }
      public DateTimeOffset? MediaValidatedUtc { get; set; }
      public string? MediaSha256 { get; set; }
      /// <summary>
      /// Nullable long, so a length can stay unset independently of the hash string and validation
      /// time.
      /// </summary>
      public long? MediaLengthBytes { get; set; }

      public bool PreInstallNetworkIsolationVerified { get; set; }
      public DateTimeOffset? PreInstallNetworkIsolationVerifiedUtc { get; set; }
      public int? PostProvisionNetworkResetIssuedBootNumber { get; set; }
      public DateTimeOffset? PostProvisionNetworkResetIssuedUtc { get; set; }
      public bool PostProvisionNetworkResetVerified { get; set; }

      public WlanConnectionIntent? PreProvisionWlanIntent { get; set; }
      public string? PostProvisionNetworkAttention { get; set; }
      public bool PostProvisionDriverAssuranceStarted { get; set; }
      public string? PostProvisionDriverStepId { get; set; }
      public DateTimeOffset? PostProvisionDriverStepUtc { get; set; }
      public string? PostProvisionDriverEvidence { get; set; }
      /// <summary>
      /// Collections start as empty lists, so a new instance can be appended to or enumerated
      /// without a null check.
      /// </summary>
      public List<ProvisioningBootRecord> BootHistory { get; set; } = new();
      public List<string> IntentionallyIsolatedNetworkAdapters { get; set; } = new();

      public List<string> SecuredRecoveryDriverPayloads { get; set; } = new();
    }

    public sealed class WlanConnectionIntent
    {
      /// <summary>
      /// Non-nullable, so a snapshot whose capture time was never assigned holds
      /// default(DateTimeOffset) rather than null.
      /// </summary>
      public DateTimeOffset CapturedUtc { get; set; }
      public string? InterfaceAlias { get; set; }
      public string? InterfaceGuid { get; set; }
      public int? InterfaceIndex { get; set; }
      public string? Ssid { get; set; }
      public string? ProfileName { get; set; }
      /// <summary>
      /// These are independent flags: an interface recorded as connected can still be recorded as
      /// lacking external connectivity, so both are kept.
      /// </summary>
      public bool WasConnected { get; set; }
      public bool HadExternalConnectivity { get; set; }
    }
}
