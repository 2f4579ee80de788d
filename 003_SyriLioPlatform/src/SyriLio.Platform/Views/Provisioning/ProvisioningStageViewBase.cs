using System.Windows.Controls;

namespace SyriLio.Platform.Views.Provisioning;

/// <summary>
/// Shared base for provisioning stage content views.
/// </summary>
public abstract class ProvisioningStageViewBase : UserControl
{
    /// <summary>
    /// StageKey is fixed at construction; each derived stage supplies its own key.
    /// </summary>
    protected ProvisioningStageViewBase(string stageKey)
    {
        StageKey = stageKey;
    }

    public string StageKey { get; }
}
