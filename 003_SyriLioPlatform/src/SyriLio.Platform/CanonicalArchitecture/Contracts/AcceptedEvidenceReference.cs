/*
 * Immutable record that pairs an evidence identity with a canonical locator and compares by value.
 */
using SyriLio.Platform.CanonicalArchitecture.Evidence;

namespace SyriLio.Platform.CanonicalArchitecture.Contracts;

public sealed record AcceptedEvidenceReference(
    EvidenceIdentity Identity,
    CanonicalLocator LocatorAtAcceptance);
