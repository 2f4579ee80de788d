/*
 * Declares the post-provision vocabularies: how a targeted restore was resolved, where network
 * recovery stands after a reset, and how well the network meets the owner's intent.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using SyriLio.Platform.Engines.Compatibility;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Engines.Provisioning;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Runtime;
using SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Contracts;
using SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Models;
using SyriLio.Platform.Evbedex.AssuredDriver.Contracts;
using SyriLio.Platform.Evbedex.AssuredDriver.Correlation.Contracts;
using SyriLio.Platform.Evbedex.AssuredDriver.Correlation.Models;
using SyriLio.Platform.Evbedex.AssuredDriver.Models;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Contracts;
using SyriLio.Platform.Evbedex.HardwareTruth.Contracts;
using HardwareTruthModels = SyriLio.Platform.Evbedex.HardwareTruth.Models;

namespace SyriLio.Platform.Engines.PostProvision
{
    public enum PostProvisionTargetedRestoreDisposition
    {
        /// <summary>
        /// Restored and AlreadyRestored both need no reset; only RequiresReset asks for one.
        /// </summary>
        AlreadyRestored,
        Restored,
        RequiresReset
    }

    public enum PostProvisionNetworkRecoveryState
    {
        /// <summary>
        /// ResetRequired has value zero, so an unset recovery state means a reset is still needed.
        /// </summary>
        ResetRequired,
        AwaitingReboot,
        RebootObserved,
        Verified
    }

    public enum PostProvisionOwnerNetworkSatisfaction
    {
        /// <summary>
        /// NotSatisfied has value zero and is the default. Each other member names a different
        /// basis on which the network was accepted.
        /// </summary>
        NotSatisfied,
        ExactOwnerIntent,
        FunctionalExpectedWlanIdentityUnobservable,
        FunctionalPhysicalPath
    }
}
