/*
 * Contract for the driver dependency intelligence service. BuildPlanAsync produces a
 * DriverDependencyPlan, Current and IsReady expose its state, and PlanReady notifies subscribers
 * with the plan.
 */
using System;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;
using System.Threading;
using System.Threading.Tasks;

namespace SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Contracts;

public interface IDriverDependencyIntelligenceService
{
    DriverDependencyPlan Current { get; }
    bool IsReady { get; }
    event Action<DriverDependencyPlan> PlanReady;
    Task<DriverDependencyPlan> BuildPlanAsync(
        CancellationToken cancellationToken = default);
    string BuildConsoleReport();
}
