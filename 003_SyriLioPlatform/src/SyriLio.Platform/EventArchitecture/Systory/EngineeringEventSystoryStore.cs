using System.Text.Json;
using System.Text.Json.Serialization;
using SyriLio.Platform.Diagnostics;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.EventArchitecture.Systory;

/// <summary>
/// Durable SYSTORY record of the Engineering Event Bus: every published event is appended as one JSON
/// line to the protected SYSTORY ledger. A failed append is written to the engineering ledger and never
/// reaches the publisher.
/// </summary>
public sealed class EngineeringEventSystoryStore
{
    /// <summary>
    /// Enum values are written by name rather than number, with the web defaults for property
    /// naming.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly object _gate = new();
    private bool _subscribed;

    public string LedgerPath => Path.Combine(RuntimePaths.ProtectedSystory, "engineering-events.jsonl");

    public void Initialize()
    {
        lock (_gate)
        {
            Directory.CreateDirectory(RuntimePaths.ProtectedSystory);
            // The directory is re-created on every call; the flag stops repeated Initialize calls
            // from subscribing Append twice, which would write every event twice.
            if (_subscribed)
                return;

            EngineeringEventBus.Instance.Subscribe(Append);
            _subscribed = true;
        }
    }

    private void Append(EngineeringEvent engineeringEvent)
    {
        try
        {
            // Serialization runs outside the lock; only the file append is serialized across
            // publishing threads. Any failure is recorded with the event and action ids and goes
            // no further.
            var line = JsonSerializer.Serialize(engineeringEvent, JsonOptions);
            lock (_gate)
            {
                File.AppendAllText(LedgerPath, line + Environment.NewLine);
            }
        }
        catch (Exception exception)
        {
            EngineeringLedger.TryRecord(
                "SYSTORY",
                "SyriLio.Platform.EventArchitecture.Systory/EngineeringEventSystoryStore.cs:Append",
                exception,
                JsonSerializer.Serialize(new { engineeringEvent.EventId, engineeringEvent.ActionId }));
        }
    }
}
