/*
 * Declares the owner command phases, numbered 0 (Welcome) through 6 (Complete).
 */
using System.Windows.Automation;

namespace SyriLio.Platform.Evbedex.OwnerTrust;

public enum OwnerCommandPhase
{
    Welcome = 0,
    Scan = 1,
    Activate = 2,
    Agreements = 3,
    Authorization = 4,
    Provision = 5,
    Complete = 6
}
