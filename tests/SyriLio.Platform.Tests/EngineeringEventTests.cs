/*
 * Exercises the engineering event pipeline end to end. An event published on the shared bus gets a
 * sequence number and an engine id. The router then raises InterpretationReady with owner,
 * engineering and matrix texts. The Systory store appends the event as one JSON line that reads
 * back equal. The lifecycle policy must be assigned explicitly, and the Unknown outcome has none.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.EventArchitecture.Interpretation;
using SyriLio.Platform.EventArchitecture.Systory;

namespace SyriLio.Platform.Tests;

/// <summary>
/// Tests in the same xUnit collection run one at a time, so they do not reset the shared runtime
/// tree under each other.
/// </summary>
[Collection("Runtime tree")]
public sealed class EngineeringEventTests
{
    [Fact]
    public void PublishedEventIsInterpretedAndRecordedInSystory()
    {
        TestRuntimeRoot.Reset();
        var store = new EngineeringEventSystoryStore();
        store.Initialize();
        var results = new List<(EngineeringEvent Event, InterpretationResult Result)>();
        void Capture(EngineeringEvent e, InterpretationResult r) => results.Add((e, r));
        // The router and bus are singletons, so the handler is removed in finally; otherwise it
        // would keep capturing events from later tests.
        EngineeringEventRouter.Instance.InterpretationReady += Capture;
        try
        {
            EngineeringEventBus.Instance.Publish(new EngineeringEvent
            {
                Engine = EngineeringEngine.Provisioning,
                Title = "Router test event",
                Target = "test-target",
                OwnerNarrative = "The owner sees this.",
                Outcome = EngineeringOutcome.Blocked,
                Lifecycle = EngineeringLifecyclePolicy.FromOutcome(EngineeringOutcome.Blocked)
            });
        }
        finally
        {
            EngineeringEventRouter.Instance.InterpretationReady -= Capture;
        }

        // Other events can pass through the shared router, so the one under test is picked by its
        // title and must occur exactly once.
        var (published, result) = Assert.Single(results, r => r.Event.Title == "Router test event");
        Assert.True(published.SequenceNumber > 0);
        // The Provisioning engine is expected to carry the id ENG-014.
        Assert.Equal("ENG-014", published.EngineId);
        Assert.Equal("The owner sees this.", result.Owner);
        Assert.Contains("Target: test-target", result.Engineering);
        // FromOutcome maps Blocked to a FAILED lifecycle, and the matrix text shows both values.
        Assert.Contains("LIFECYCLE FAILED  OUTCOME BLOCKED", result.Matrix);

        // Web defaults plus string enums read the ledger line back in the same shape it is
        // expected to have been written in.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        var line = File.ReadLines(store.LedgerPath).Single(l => l.Contains(published.EventId.ToString()));
        var persisted = JsonSerializer.Deserialize<EngineeringEvent>(line, options)!;
        // The timestamps are copied from the published event, so every other member must survive
        // the write and read unchanged.
        Assert.Equal(published, persisted with { OccurredAtUtc = published.OccurredAtUtc, OccurredAtLocal = published.OccurredAtLocal });
    }

    [Fact]
    public void BusRefusesAnEventWhoseLifecycleWasNeverAssigned()
    {
        // GetUninitializedObject skips constructors and property initializers, so Lifecycle keeps
        // its default value and the bus must refuse it.
        var unassigned = (EngineeringEvent)RuntimeHelpers.GetUninitializedObject(typeof(EngineeringEvent));

        var refusal = Assert.Throws<InvalidOperationException>(() => EngineeringEventBus.Instance.Publish(unassigned));
        Assert.Contains("lifecycle must be explicitly assigned", refusal.Message);
    }

    [Fact]
    public void EveryOutcomeButUnknownHasALifecycle()
    {
        // Passes only if no mapped outcome throws.
        foreach (var outcome in Enum.GetValues<EngineeringOutcome>().Where(o => o != EngineeringOutcome.Unknown))
            EngineeringLifecyclePolicy.FromOutcome(outcome);

        Assert.Equal(SystoryLifecycleState.Unavailable, EngineeringLifecyclePolicy.FromOutcome(EngineeringOutcome.Unavailable));
        Assert.Throws<InvalidOperationException>(() => EngineeringLifecyclePolicy.FromOutcome(EngineeringOutcome.Unknown));
    }
}
