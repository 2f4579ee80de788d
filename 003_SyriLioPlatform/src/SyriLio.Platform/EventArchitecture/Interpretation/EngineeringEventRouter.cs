using System;
using SyriLio.Platform.EventArchitecture.Events;

namespace SyriLio.Platform.EventArchitecture.Interpretation
{
    /// <summary>
    /// Routes engineering events through the interpretation engine and distributes
    /// interpretation results to subscribers.
    /// 
    /// Pipeline:
    /// EngineeringEvent → InterpretationEngine → Interpretation Consumers
    /// 
    /// This class is intentionally separate from EngineeringEventBus:
    /// - The bus connects event producers and consumers
    /// - The router connects event consumers to the interpretation layer
    /// 
    /// Downstream interpretation consumers receive both the original event
    /// and the generated interpretation result.
    /// </summary>
    public sealed class EngineeringEventRouter
    {
        /// <summary>
        /// Lazy construction is thread-safe by default, so the router, and its bus subscription, is
        /// created once.
        /// </summary>
        private static readonly Lazy<EngineeringEventRouter> _instance =
            new(() => new EngineeringEventRouter());

        private readonly InterpretationEngine _interpretationEngine = new();

        private EngineeringEventRouter()
        {
            // Routing begins only when Instance is first read, since that is when this
            // subscription is made.
            Events.EngineeringEventBus.Instance.Subscribe(RouteEvent);
        }

        public static EngineeringEventRouter Instance => _instance.Value;

        /// <summary>
        /// Event fired after the interpretation engine produces narrative output.
        /// Subscribers may include log writers, UI surfaces, diagnostics collectors,
        /// and reporting services.
        /// </summary>
        public event Action<EngineeringEvent, InterpretationResult>? InterpretationReady;

        private void RouteEvent(EngineeringEvent engineeringEvent)
        {
            // The interpretation is built even with no subscribers. It throws for a null event,
            // and that happens outside the per-handler try, so it reaches the bus.
            var interpretation = _interpretationEngine.Interpret(engineeringEvent);
            // Copying to a local keeps a concurrent unsubscribe from nulling the delegate between
            // the check and the calls.
            var handlers = InterpretationReady;

            if (handlers is null)
            {
                return;
            }

            // Calling each handler separately means one throwing consumer does not stop the rest.
            // All of them share the same result instance.
            foreach (Action<EngineeringEvent, InterpretationResult> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(engineeringEvent, interpretation);
                }
                catch (Exception)
                {
                    // Consumer isolation is intentional.
                    // Interpretation exceptions must never break the platform pipeline.
                }
            }
        }
    }
}
