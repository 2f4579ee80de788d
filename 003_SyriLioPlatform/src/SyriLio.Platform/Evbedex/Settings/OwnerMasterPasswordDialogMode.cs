/*
 * Selects whether the master password dialog creates, unlocks or changes.
 */
using System.Windows;

namespace SyriLio.Platform.Evbedex.Settings;

public enum OwnerMasterPasswordDialogMode
{
    Create = 0,
    Unlock = 1,
    Change = 2
}
