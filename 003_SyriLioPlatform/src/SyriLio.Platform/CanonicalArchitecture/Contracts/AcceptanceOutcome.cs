/*
 * Three acceptance results. Verified is member zero, so it is also the default value.
 */
namespace SyriLio.Platform.CanonicalArchitecture.Contracts;

public enum AcceptanceOutcome
{
    Verified,
    Uncertain,
    Failed,
}
