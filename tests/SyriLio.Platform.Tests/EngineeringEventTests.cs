using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.EventArchitecture.Interpretation;

namespace SyriLio.Platform.Tests;

public sealed class EngineeringEventTests
{
    [Fact]
    public void PublishedEventReachesTheInterpretationRouter()
    {
        var results = new List<(EngineeringEvent Event, InterpretationResult Result)>();
        void Capture(EngineeringEvent e, InterpretationResult r) => results.Add((e, r));
        EngineeringEventRouter.Instance.InterpretationReady += Capture;
        try
        {
            EngineeringEventBus.Instance.Publish(new EngineeringEvent
            {
                Engine = EngineeringEngine.Provisioning,
                Title = "Router test event",
                Target = "test-target",
                OwnerNarrative = "The owner sees this.",
                Outcome = EngineeringOutcome.Completed,
                Lifecycle = SystoryLifecycleState.Completed
            });
        }
        finally
        {
            EngineeringEventRouter.Instance.InterpretationReady -= Capture;
        }

        var (published, result) = Assert.Single(results, r => r.Event.Title == "Router test event");
        Assert.True(published.SequenceNumber > 0);
        Assert.Equal("The owner sees this.", result.Owner);
        Assert.Contains("Target: test-target", result.Engineering);
        Assert.Contains("LIFECYCLE COMPLETED  OUTCOME COMPLETED", result.Matrix);
    }
}
