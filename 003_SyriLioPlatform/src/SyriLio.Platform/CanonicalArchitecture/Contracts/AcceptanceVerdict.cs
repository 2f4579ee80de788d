namespace SyriLio.Platform.CanonicalArchitecture.Contracts;

using System;
using System.Collections.Generic;

/// <summary>
/// Redistributable adjudicator truth artifact authorizing or refusing continuation.
/// </summary>
public sealed record AcceptanceVerdict(
    string VerdictId,
    string AcceptanceContractId,
    string AcceptanceContractVersion,
    string MissionIdentity,
    string ActionIdentity,
    string AdjudicatorAuthority,
    DateTimeOffset AdjudicatedUtc,
    AcceptanceOutcome Outcome,
    IReadOnlyList<AcceptedEvidenceReference> EvidenceAncestry,
    string PersistenceIdentity,
    string UncertaintyOrFailureReason,
    string LegalSuccessorIdentity,
    string? CorrelationId = null,
    int? BootNumber = null);
