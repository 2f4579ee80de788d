/*
 * Turns engineering events into owner-facing narrative text and into cards on two scrolling
 * interpretation panels, runs the startup Hardware Truth step, and decides whether the owner's
 * Continue button may advance. The two card builders share one panel-preparation routine, one card
 * border and one outcome colour rule. A timer tick observes live network truth off the UI thread,
 * guarded by an interlocked busy flag, then updates the network HUD and recomputes command
 * authority. That recomputation feeds the current provisioning stage, its acceptance, the startup
 * gate, power, isolated adapters, network truth and the mission snapshot to
 * OwnerCommandAuthorityEvaluator, and its decision sets the button's enabled state and tag.
 */
using SyriLio.Platform.Engines.InstrumentationDiscovery;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Engines.NetworkDiagnostics;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Services;
using SyriLio.Platform.Views;
using SyriLio.Platform.Views.Provisioning;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Evbedex.OwnerTrust;
using SyriLio.Platform.Evbedex.Power;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.ComponentModel;
using Microsoft.Win32;
using CvTextAlignment = System.Windows.HorizontalAlignment;


namespace SyriLio.Platform
{
    public partial class MainWindow : Window
    {
        // ═══════════════════════════════════════════════════════════════
        // Unified provisioning-stage UI
        // ═══════════════════════════════════════════════════════════════

        private static string ResolveOwnerNarrative(
            EngineeringEvent engineeringEvent,
            string? narrative)
        {
            // Null title or action id become empty strings so the prefix and keyword tests below
            // cannot throw; an event with no action id skips both PR- blocks and ends at the
            // narrative-or-title fallback.
            var title = engineeringEvent.Title ?? string.Empty;
            var actionId = engineeringEvent.ActionId ?? string.Empty;
            // The PR-91 block must come before the general PR- block, because every PR-91 id also
            // starts with "PR-" and would otherwise get generic text. The title must begin with
            // the action id itself, e.g. action "PR-9120" with title "PR-9120 Running".
            if (actionId.StartsWith("PR-91", StringComparison.OrdinalIgnoreCase) &&
                title.StartsWith(actionId, StringComparison.OrdinalIgnoreCase))
            {
                // Keywords are tested in order Running, AlreadySatisfied, Completed, Failed, so a
                // title holding two of them gets the text for the earlier one.
                if (title.Contains("Running", StringComparison.OrdinalIgnoreCase))
                {
                    // Any other PR-91 id, e.g. PR-9140, gets the generic fallback sentence of each
                    // switch.
                    return actionId switch
                    {
                        "PR-9100" =>
                            "Windows 11 is installed. EVBEDEX is checking whether your previous network connection returns on its own before changing anything.",
                        "PR-9110" =>
                            "EVBEDEX is verifying that the required network-reset restart actually occurred.",
                        "PR-9120" =>
                            "EVBEDEX is restoring and verifying your previous network connection using the Windows profile already stored on this computer.",
                        "PR-9130" =>
                            "Windows 11 and your network are verified. EVBEDEX is sealing the provisioning mission.",
                        _ =>
                            "EVBEDEX is finishing the post-provision Windows 11 recovery sequence."
                    };
                }
                if (title.Contains("AlreadySatisfied", StringComparison.OrdinalIgnoreCase))
                {
                    return actionId switch
                    {
                        "PR-9100" =>
                            "Your previous network state returned during the settle window, so SyriLio left it untouched and skipped the network reset.",
                        "PR-9110" =>
                            "No network reset was required, so no additional reset-specific restart was needed.",
                        "PR-9120" =>
                            "Fresh Windows network reality already matches the saved Owner intent. SyriLio made no unnecessary network change.",
                        "PR-9130" =>
                            "The final provisioning boundary was already sealed and remains verified.",
                        _ =>
                            "This post-provision state was already satisfied. EVBEDEX is continuing automatically."
                    };
                }
                if (title.Contains("Completed", StringComparison.OrdinalIgnoreCase))
                {
                    return actionId switch
                    {
                        "PR-9100" =>
                            "The required network recovery decision completed. If a reset was needed, Windows will restart once before SyriLio restores your previous connection.",
                        "PR-9110" =>
                            "The later physical restart is verified. EVBEDEX can now restore and verify your previous network connection.",
                        "PR-9120" =>
                            "Your previous network intent is restored and verified. External Internet reachability remains a separate live condition.",
                        "PR-9130" =>
                            "Provisioning Manager sealed the final numbered mission boundary. Mission Complete is now authoritative.",
                        _ =>
                            "This post-provision step completed successfully. EVBEDEX is continuing automatically."
                    };
                }
                // A PR-91 title with none of these four keywords, e.g. one containing
                // PauseRequested, falls through to the general PR- block below, which matches it
                // too.
                if (title.Contains("Failed", StringComparison.OrdinalIgnoreCase))
                    return "EVBEDEX stopped at the exact post-provision boundary that needs attention and did not admit a later task.";
            }
            // Same prefix rule for every other PR- step; order again decides ties, so a title with
            // both "Completed" and "Failed" reads as completed.
            if (!string.IsNullOrWhiteSpace(actionId) &&
                actionId.StartsWith("PR-", StringComparison.OrdinalIgnoreCase) &&
                title.StartsWith(actionId, StringComparison.OrdinalIgnoreCase))
            {
                if (title.Contains("Completed", StringComparison.OrdinalIgnoreCase))
                    return "This step completed successfully. EVBEDEX is continuing automatically.";

                if (title.Contains("AlreadySatisfied", StringComparison.OrdinalIgnoreCase))
                    return "This preparation was already complete. EVBEDEX is continuing to the next step.";

                if (title.Contains("PauseRequested", StringComparison.OrdinalIgnoreCase))
                    return "EVBEDEX is finishing the current step and will pause at the next safe checkpoint.";

                if (title.Contains("PausedAfter", StringComparison.OrdinalIgnoreCase))
                    return "EVBEDEX paused safely. Select Continue when you are ready to resume provisioning.";

                if (title.Contains("Failed", StringComparison.OrdinalIgnoreCase))
                    return "EVBEDEX found something that requires attention before provisioning can continue.";

                if (title.Contains("Running", StringComparison.OrdinalIgnoreCase))
                    return "EVBEDEX is preparing your computer for Windows 11. Please be patient; some steps may appear to pause briefly while work continues.";
            }
            // With no PR- match, the caller's narrative is shown, or the raw title when the
            // narrative is null or whitespace.
            return string.IsNullOrWhiteSpace(narrative)
                ? title
                : narrative!;
        }

        /// <summary>
        /// Builds a four-line card: a header with local time, action id (or UNASSIGNED) and engine,
        /// the title, the narrative, and a state/severity line coloured by outcome. Each call
        /// appends one card at the bottom; nothing here removes older cards.
        /// </summary>
        private void AppendTechnicalInterpretation(
            EngineeringEvent engineeringEvent,
            string? narrative)
        {
            // Only the first use of this panel clears it; after that cards accumulate.
            var panel = PrepareInterpretationPanel(EngineeringInterpretationView);

            var outcome = GetOutcomeBrush(engineeringEvent);
            var card = CreateInterpretationCard(Color.FromRgb(0x4A, 0xA0, 0xFF));
            var content = new StackPanel();

            content.Children.Add(new TextBlock
            {
                Text =
                    $"{engineeringEvent.OccurredAtLocal:HH:mm:ss.fff}  " +
                    $"{(string.IsNullOrWhiteSpace(engineeringEvent.ActionId) ? "UNASSIGNED" : engineeringEvent.ActionId)}  " +
                    $"{engineeringEvent.EngineId}  {engineeringEvent.EngineName}",
                FontFamily = new FontFamily("Consolas"),
                FontSize = 9.5,
                Foreground = new SolidColorBrush(
                    Color.FromRgb(0x4A, 0xA0, 0xFF)),
                TextWrapping = TextWrapping.Wrap
            });

            content.Children.Add(new TextBlock
            {
                Text = engineeringEvent.Title,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(
                    Color.FromRgb(0xD9, 0xE5, 0xF0)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 3)
            });

            // Same fallback as the owner narrative: a blank narrative repeats the title rather
            // than leaving an empty line.
            content.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(narrative)
                    ? engineeringEvent.Title
                    : narrative!,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 10,
                Foreground = new SolidColorBrush(
                    Color.FromRgb(0xAE, 0xBA, 0xC6)),
                TextWrapping = TextWrapping.Wrap
            });

            content.Children.Add(new TextBlock
            {
                Text =
                    $"STATE {engineeringEvent.Outcome.ToString().ToUpperInvariant()}   " +
                    $"SEVERITY {engineeringEvent.Severity.ToString().ToUpperInvariant()}",
                FontFamily = new FontFamily("Consolas"),
                FontSize = 9.5,
                Foreground = outcome,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });

            // The card appears only once added to the panel; Children.Add places it after all
            // earlier cards.
            card.Child = content;
            panel.Children.Add(card);

        }

        /// <summary>
        /// Matrix variant of the card: adds a sequence address, module, actor, category,
        /// confidence, UTC and local timestamps and shortened session and correlation ids, with a
        /// purple accent.
        /// </summary>
        private void AppendMatrixInterpretation(
            EngineeringEvent engineeringEvent,
            string? narrative)
        {
            var panel = PrepareInterpretationPanel(MatrixInterpretationView);

            var outcome = GetOutcomeBrush(engineeringEvent);
            var card = CreateInterpretationCard(Color.FromRgb(0xBE, 0x8A, 0xFF));
            var content = new StackPanel();

            // Sequence number is zero-padded to nine digits, e.g. 42 gives EEA-000000042; larger
            // numbers simply print more digits.
            var eventAddress =
                $"EEA-{engineeringEvent.SequenceNumber:000000000}";

            // Confidence is clamped into 0..1 before three-decimal formatting, so 1.7 prints 1.000
            // and -0.2 prints 0.000.
            var confidence =
                Math.Clamp(
                    engineeringEvent.Confidence,
                    0.0,
                    1.0);

            var confidenceText =
                confidence.ToString("0.000");

            content.Children.Add(new TextBlock
            {
                Text =
                    $"{engineeringEvent.OccurredAtLocal:HH:mm:ss.fff}  " +
                    $"{(string.IsNullOrWhiteSpace(engineeringEvent.ActionId) ? "UNASSIGNED" : engineeringEvent.ActionId)}  " +
                    $"{eventAddress}",
                FontFamily = new FontFamily("Consolas"),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(
                    Color.FromRgb(0xBE, 0x8A, 0xFF)),
                TextWrapping = TextWrapping.Wrap
            });

            content.Children.Add(new TextBlock
            {
                Text =
                    $"MODULE   {engineeringEvent.ModuleId}  {engineeringEvent.Module}\n" +
                    $"ENGINE   {engineeringEvent.EngineId}  {engineeringEvent.EngineName}\n" +
                    $"ACTOR    {engineeringEvent.Actor.ToString().ToUpperInvariant()}\n" +
                    $"EVENT    {engineeringEvent.Title}\n" +
                    $"STATE    {engineeringEvent.Outcome.ToString().ToUpperInvariant()}   " +
                    $"SEVERITY {engineeringEvent.Severity.ToString().ToUpperInvariant()}",
                FontFamily = new FontFamily("Consolas"),
                FontSize = 9.7,
                Foreground = new SolidColorBrush(
                    Color.FromRgb(0xD9, 0xE5, 0xF0)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 3)
            });

            // Session and correlation ids print as the first 8 of the 32 hex digits of the "N"
            // format, upper-cased; a null correlation id is printed as Guid.Empty's prefix instead
            // of failing.
            content.Children.Add(new TextBlock
            {
                Text =
                    $"{(string.IsNullOrWhiteSpace(narrative) ? engineeringEvent.Title : narrative)}\n" +
                    $"CATEGORY {engineeringEvent.Category.ToString().ToUpperInvariant()}   " +
                    $"CONFIDENCE {confidenceText}\n" +
                    $"UTC      {engineeringEvent.OccurredAtUtc:O}\n" +
                    $"LOCAL    {engineeringEvent.OccurredAtLocal:O}\n" +
                    $"SESSION  {engineeringEvent.SessionId.ToString("N").Substring(0, 8).ToUpperInvariant()}   " +
                    $"CORR     {(engineeringEvent.CorrelationId ?? Guid.Empty).ToString("N").Substring(0, 8).ToUpperInvariant()}",
                FontFamily = new FontFamily("Consolas"),
                FontSize = 9.5,
                Foreground = outcome,
                TextWrapping = TextWrapping.Wrap
            });

            card.Child = content;
            panel.Children.Add(card);
        }

        /// <summary>
        /// Makes sure the ScrollViewer hosts a StackPanel, replacing any other content with a new
        /// margined panel, and returns that panel for cards to be appended to.
        /// </summary>
        private StackPanel PrepareInterpretationPanel(
            ScrollViewer view)
        {
            if (view.Content is not StackPanel panel)
            {
                panel = new StackPanel
                {
                    Margin = new Thickness(6, 6, 8, 8)
                };

                view.Content = panel;
            }

            // Add returns true only the first time a panel instance is recorded, so clearing
            // happens once per panel; a freshly created panel is already empty, so this mainly
            // wipes content present before the first card.
            if (_initializedInterpretationPanels.Add(panel))
                panel.Children.Clear();

            return panel;
        }

        /// <summary>
        /// Card is a dark box whose only visible border is a bottom rule in the accent colour at
        /// alpha 0x6E (110 of 255, about 43%), acting as a separator, with 9 units of padding and
        /// margin below.
        /// </summary>
        private static Border CreateInterpretationCard(
            Color accentColor)
        {
            return new Border
            {
                Background = new SolidColorBrush(
                    Color.FromRgb(0x0A, 0x11, 0x18)),
                BorderBrush = new SolidColorBrush(
                    Color.FromArgb(
                        0x6E,
                        accentColor.R,
                        accentColor.G,
                        accentColor.B)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 0, 0, 9),
                Margin = new Thickness(0, 0, 0, 9)
            };
        }

        /// <summary>
        /// Joins severity and outcome names into one string and tests substrings, so either value
        /// can trigger a colour. Priority is red for Failed/Error/Critical, then amber for Warning,
        /// then green for Verified/Completed, else blue. E.g. severity Verified with outcome Failed
        /// gives red, and severity Warning with outcome Degraded gives amber.
        /// </summary>
        private static Brush GetOutcomeBrush(
            EngineeringEvent engineeringEvent)
        {
            var severity = $"{engineeringEvent.Severity} {engineeringEvent.Outcome}";

            if (severity.Contains("Failed", StringComparison.OrdinalIgnoreCase)
                || severity.Contains("Error", StringComparison.OrdinalIgnoreCase)
                || severity.Contains("Critical", StringComparison.OrdinalIgnoreCase))
            {
                return new SolidColorBrush(
                    Color.FromRgb(0xEB, 0x57, 0x57));
            }

            if (severity.Contains("Warning", StringComparison.OrdinalIgnoreCase))
            {
                return new SolidColorBrush(
                    Color.FromRgb(0xF0, 0xB8, 0x4A));
            }

            if (severity.Contains("Verified", StringComparison.OrdinalIgnoreCase)
                || severity.Contains("Completed", StringComparison.OrdinalIgnoreCase))
            {
                return new SolidColorBrush(
                    Color.FromRgb(0x4C, 0xDD, 0x64));
            }

            return new SolidColorBrush(
                Color.FromRgb(0x4A, 0xA0, 0xFF));
        }

        /// <summary>
        /// Publishes the telemetry prerequisite event, then establishes Hardware Truth and records
        /// whether it succeeded. Non-Ready telemetry does not stop the step; only the event's code,
        /// lifecycle state, severity and outcome change to their degraded forms.
        /// </summary>
        private async Task EstablishHardwareTruthAsync(
            CancellationToken cancellationToken = default)
        {
            try
            {
                var telemetryPrerequisite = new TelemetryReadinessResult(
                    App.TelemetryHub.Readiness,
                    App.TelemetryHub.LatestSnapshot,
                    $"Readiness={App.TelemetryHub.Readiness}; FirstCoherent={App.TelemetryHub.FirstCoherentReportPublished}");
                PublishStartupEvent(
                    "BT-0510",
                    telemetryPrerequisite.State == TelemetryReadinessState.Ready
                        ? "boot.hardware_truth.telemetry_prerequisite.verified"
                        : "boot.hardware_truth.telemetry_prerequisite.degraded",
                    telemetryPrerequisite.State == TelemetryReadinessState.Ready
                        ? SystoryLifecycleState.Verified
                        : SystoryLifecycleState.Degraded,
                    "Hardware Truth Dependency Satisfied",
                    $"Telemetry readiness resolved {telemetryPrerequisite.State} before Hardware Truth evaluation.",
                    telemetryPrerequisite.State == TelemetryReadinessState.Ready
                        ? EngineeringSeverity.Verified
                        : EngineeringSeverity.Warning,
                    telemetryPrerequisite.State == TelemetryReadinessState.Ready
                        ? EngineeringOutcome.Completed
                        : EngineeringOutcome.Degraded,
                    "EVBEDEX verified the telemetry dependency before establishing Hardware Truth.");
                await App.HardwareTruth.EstablishAsync(cancellationToken);
                // Readiness comes from IsEstablished, not from the await completing, so an
                // establishment that returns without establishing still leaves the flag false and
                // the console unpopulated.
                _startupHardwareTruthReady = App.HardwareTruth.IsEstablished;
                if (_startupHardwareTruthReady)
                {
                    PopulateHardwareTruthConsole();
                }
            }
            catch (Exception)
            {
                // Any exception, including cancellation through the token, is swallowed and leaves
                // Hardware Truth marked not ready.
                _startupHardwareTruthReady = false;
            }
        }

        /// <summary>
        /// async void is imposed by the event handler signature; all work is in
        /// RefreshOwnerTrustRealityAsync.
        /// </summary>
        private async void OwnerTrustRealityTimer_Tick(object? sender, EventArgs e)
        {
            await RefreshOwnerTrustRealityAsync();
        }

        private async Task RefreshOwnerTrustRealityAsync()
        {
            // Exchange sets the busy flag to 1 and returns the old value, so a tick arriving while
            // a refresh is still running returns at once instead of queuing; that skipped tick
            // updates neither HUD nor authority.
            if (Interlocked.Exchange(ref _ownerTrustRealityBusy, 1) != 0)
                return;

            try
            {
                // Observation, including the internet probe, runs on the thread pool so the UI
                // thread is not blocked; neither the observer nor Task.Run is given a cancellable
                // token.
                var observed = await Task.Run(
                    () => LiveNetworkTruthObserver.ObserveAsync(
                        cancellationToken: default,
                        includeInternetProbe: true),
                    CancellationToken.None);
                _liveNetworkTruth = observed;
            }
            catch (Exception exception)
            {
                // A failed observation becomes an Unknown truth carrying the message, so the HUD
                // and authority below still run with a definite value.
                _liveNetworkTruth = LiveNetworkTruth.Unknown(
                    "Live network truth observation failed: " + exception.Message);
            }
            finally
            {
                // The flag is released before the HUD and authority updates, so a later tick may
                // begin a new observation while these run.
                Volatile.Write(ref _ownerTrustRealityBusy, 0);
            }

            ApplyNetworkHudState(_liveNetworkTruth);
            RecomputeOwnerCommandAuthority();
        }

        /// <summary>
        /// Gathers stage, stage acceptance, startup gate, setup custody, isolated adapters, power,
        /// live network truth and the mission snapshot into one context for the evaluator. The
        /// decision is always returned, but the button changes only outside a running provisioning
        /// pass.
        /// </summary>
        private OwnerCommandAuthorityDecision RecomputeOwnerCommandAuthority()
        {
            var mission = App.MissionEngine.Snapshot;
            var power = WindowsPowerState.Read();
            // Any adapter listed as intentionally isolated in the operational state sets this
            // flag; an empty list leaves it false.
            var hasIsolatedAdapters = App.OperationalStateStore.State.IntentionallyIsolatedNetworkAdapters.Count > 0;

            var decision = OwnerCommandAuthorityEvaluator.Evaluate(
                new OwnerCommandAuthorityContext(
                    ResolveOwnerCommandPhase(),
                    ResolveOwnerStageAcceptance(),
                    _startupReadyGateVerified,
                    OwnerExitTrustEvaluator.IsWindowsSetupCustodyActive(),
                    false,
                    hasIsolatedAdapters,
                    power,
                    _liveNetworkTruth,
                    mission));

            // During a provisioning pass the button is left as the pass set it; callers still
            // receive the fresh decision.
            if (_provisioningPassRunning)
                return decision;

            ContinueStageButton.IsEnabled = decision.CanAdvance;
            if (!decision.CanAdvance)
            {
                ContinueStageButton.Tag = decision.ProjectionTag;
            }
            else
            {
                // Recovery is pending when a pre-setup or final-install resume step id is
                // recorded, or when a pre-provision restart resume is flagged and the physical
                // reboot was observed. In that case an advanceable decision shows the tag "Paused"
                // instead of its projection tag.
                var exactRecoveryRequired =
                    !string.IsNullOrWhiteSpace(_pendingExactPreSetupResumeStepId) ||
                    !string.IsNullOrWhiteSpace(_pendingFinalInstallResumeStepId) ||
                    (_resumePreProvisionRestartOnNextRun &&
                     App.StartupProvisioningResumeDecision.PreProvisionPhysicalRebootObserved);

                ContinueStageButton.Tag = exactRecoveryRequired
                    ? "Paused"
                    : decision.ProjectionTag;
            }

            return decision;
        }

        /// <summary>
        /// Maps each provisioning stage to its owner command phase; Terms becomes Agreements,
        /// Checklist becomes Authorization, and Complete or any unlisted stage becomes Complete.
        /// </summary>
        private OwnerCommandPhase ResolveOwnerCommandPhase()
        {
            return _activeProvisioningStage switch
            {
                ProvisioningStage.Welcome => OwnerCommandPhase.Welcome,
                ProvisioningStage.Scan => OwnerCommandPhase.Scan,
                ProvisioningStage.Activate => OwnerCommandPhase.Activate,
                ProvisioningStage.Terms => OwnerCommandPhase.Agreements,
                ProvisioningStage.Checklist => OwnerCommandPhase.Authorization,
                ProvisioningStage.Provision => OwnerCommandPhase.Provision,
                _ => OwnerCommandPhase.Complete
            };
        }

        /// <summary>
        /// Per-stage acceptance read from that stage's own view or state; Welcome uses the startup
        /// ready gate, while Complete and any unlisted stage never accept.
        /// </summary>
        private bool ResolveOwnerStageAcceptance()
        {
            return _activeProvisioningStage switch
            {
                ProvisioningStage.Welcome => _startupReadyGateVerified,
                ProvisioningStage.Scan => ScanStage.CanContinue,
                ProvisioningStage.Activate => ActivateStage.IsAuthorized,
                ProvisioningStage.Terms => TermsStage.CanAccept,
                ProvisioningStage.Checklist => ChecklistStage.IsAuthorized,
                ProvisioningStage.Provision => ResolveProvisionOwnerAdmissionAvailability(),
                ProvisioningStage.Complete => false,
                _ => false
            };
        }

        /// <summary>
        /// A launch counts as fresh only when all five hold: mission status Ready, no current, last
        /// terminal or next step id, and the durable state not requiring resume. Any single
        /// recorded step id makes it a resume, not a fresh launch.
        /// </summary>
        private static bool IsFreshProvisionOwnerLaunch(
            EvbedexMissionSnapshot snapshot,
            EvbedexOperationalState durableState)
        {
            return snapshot.Status == EvbedexMissionStatus.Ready &&
                   string.IsNullOrWhiteSpace(snapshot.CurrentStepId) &&
                   string.IsNullOrWhiteSpace(snapshot.LastTerminalStepId) &&
                   string.IsNullOrWhiteSpace(snapshot.NextStepId) &&
                   !durableState.ResumeRequired;
        }


    }
}
