/*
 * Declares where evidence of the current Windows identity came from; Unknown is the default value.
 */
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using SyriLio.Platform.Engines.TuneUp;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Evbedex.Continuity;

public enum CurrentWindowsIdentityEvidenceSource
{
    Unknown,
    RegistryCurrentVersion,
    EnvironmentFallback
}
