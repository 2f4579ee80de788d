/*
 * Declares the two outcomes when a successor seeks admission to a provisioning mission: admit it,
 * or park it for an owner pause.
 */
using SyriLio.Platform.Engines.Compatibility;
using SyriLio.Platform.Engines.Provisioning;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Runtime;
using SyriLio.Platform.Evbedex.AssuredDriver.Contracts;
using SyriLio.Platform.Evbedex.AssuredDriver.Models;
using SyriLio.Platform.Evbedex.HardwareTruth.Contracts;

namespace SyriLio.Platform.Engines.Mission
{
    public enum ProvisioningSuccessorAdmissionDisposition
    {
        /// <summary>
        /// Admit has value zero, so an unset field defaults to admitting.
        /// </summary>
        Admit,
        ParkForOwnerPause
    }
}
