/*
 * Tests licensing, sessions, purchases and the Wall of Legends against canned HTTP answers. The
 * private Handler records each request's URI and body and returns whatever its delegate builds, so
 * the tests can check what was sent without a server. Sessions are checked against the real
 * fingerprint of this computer. Wall of Legends admission is checked as a pure evaluation of
 * mission and operational state.
 */
using System.Net;
using System.Text;
using SyriLio.Platform.Contracts.Licensing;
using SyriLio.Platform.Engines.Licensing;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Evbedex.Session;
using SyriLio.Platform.Services.Licensing;
using SyriLio.Platform.Services.WallOfLegends;

namespace SyriLio.Platform.Tests;

[Collection("Runtime tree")]
public sealed class LicensingTests
{
    [Fact]
    public async Task ActivationNeedsAKeyAndAServerRefusalLeavesThisComputerUnlicensed()
    {
        // Every request gets a 403 with a refusal body.
        var handler = new Handler(_ => Json(HttpStatusCode.Forbidden,
            "{\"authorized\":false,\"failureCode\":\"NOT_AUTHORIZED\",\"message\":\"This licence key is not authorized for this computer.\"}"));
        var engine = new LicensingEngine(new HardwareFingerprintProvider(), new LicenseApiClient(new HttpClient(handler)));

        // A blank or whitespace key is refused locally with KEY_REQUIRED before any request is
        // made.
        var empty = await engine.ActivateAsync("  ");
        Assert.Equal("KEY_REQUIRED", empty.FailureCode);
        Assert.Empty(handler.Requests);

        // Surrounding spaces are trimmed before sending, as the body check shows. The request also
        // carries the fingerprint version.
        var refused = await engine.ActivateAsync(" SYR-1234-5678 ");
        var request = Assert.Single(handler.Requests);
        Assert.Equal("/api/platform/licenses/activate", request.Uri.AbsolutePath);
        Assert.Contains("\"licenseKey\":\"SYR-1234-5678\"", request.Body);
        Assert.Contains("\"fingerprintVersion\":\"SYRILIO-FP-V1\"", request.Body);
        Assert.False(refused.IsAuthorized);
        Assert.Null(refused.License);
        Assert.Equal("NOT_AUTHORIZED", refused.FailureCode);
        // A refusal leaves the engine without an authorized licence.
        Assert.False(engine.IsAuthorized);
        Assert.Null(engine.CurrentLicense);
    }

    [Fact]
    public async Task OwnerSessionRestoresOnlyASavedLicenceBoundToThisComputer()
    {
        TestRuntimeRoot.ResetWithSkeleton();
        var fingerprints = new HardwareFingerprintProvider();
        var thisComputer = await fingerprints.GetFingerprintAsync();
        // On a reset runtime tree there is no saved session, so nothing is restored.
        var empty = new SessionManager(fingerprints);
        await empty.InitializeAsync();
        Assert.False(empty.IsRestored);
        Assert.Null(empty.ToLicenseInfo());

        // Counts SessionChanged raises; the two applies below make it 2.
        var changed = 0;
        empty.SessionChanged += (_, _) => changed++;
        var license = new LicenseInfo
        {
            LicenseKey = "K", FirstName = "Ada", LastName = "Lovelace", Email = "ada@example.com", Status = "Active",
            HardwareHash = thisComputer.HardwareHash, FingerprintVersion = thisComputer.Version
        };
        await empty.ApplyLicenseAsync(license);
        // Created after the first apply, so it loads the licence bound to this computer's hash and
        // restores the owner.
        var restored = new SessionManager(fingerprints);
        await restored.InitializeAsync();
        // Overwrites the saved licence with a foreign hash. A manager initialized afterwards must
        // refuse it, while the one already restored keeps its owner.
        await empty.ApplyLicenseAsync(new LicenseInfo { LicenseKey = "K", Status = "Active", HardwareHash = "FOREIGN", FingerprintVersion = thisComputer.Version });
        var foreign = new SessionManager(fingerprints);
        await foreign.InitializeAsync();

        Assert.Equal(2, changed);
        Assert.True(restored.IsRestored);
        Assert.Equal("Ada Lovelace", restored.Owner!.DisplayName);
        Assert.Equal("K", restored.ToLicenseInfo()!.LicenseKey);
        Assert.False(foreign.IsRestored);
        Assert.Null(foreign.ToLicenseInfo());
    }

    [Fact]
    public async Task PurchaseStaysUnpaidAndAnUnreachableServiceThrows()
    {
        // Requests whose path ends in /checkout get a checkout; every other path gets an unpaid
        // status with no licence key.
        var client = new DesktopPurchaseClient(new HttpClient(new Handler(request => request.RequestUri!.AbsolutePath.EndsWith("/checkout")
            ? Json(HttpStatusCode.OK, "{\"checkoutUrl\":\"https://checkout.test/c/T1\",\"purchaseToken\":\"T1\"}")
            : Json(HttpStatusCode.OK, "{\"outcome\":\"unpaid\",\"activationLicenseKey\":null}"))));
        // The handler throws, and the client is expected to let HttpRequestException reach the
        // caller.
        var offline = new DesktopPurchaseClient(new HttpClient(new Handler(_ => throw new HttpRequestException("No route to host."))));

        var checkout = await client.CreateCheckoutAsync("single", "ada@example.com", "Ada", "Lovelace");
        var status = await client.GetStatusAsync(checkout.PurchaseToken);

        Assert.Equal("https://checkout.test/c/T1", checkout.CheckoutUrl);
        Assert.Equal("unpaid", status.Outcome);
        Assert.Null(status.ActivationLicenseKey);
        await Assert.ThrowsAsync<HttpRequestException>(() => offline.CreateCheckoutAsync("single", "ada@example.com", "Ada", "Lovelace"));
    }

    [Fact]
    public void WallOfLegendsAdmitsOnlyASealedVerifiedMission()
    {
        // First case: a running mission at NetworkRestored, which must not be eligible.
        var mission = new EvbedexMissionSnapshot { MissionId = "m1", Status = EvbedexMissionStatus.Running, LastCompletedStepId = "PR-9120" };
        var state = new EvbedexOperationalState { ActiveMissionId = "m1", ProvisioningCheckpoint = ProvisioningCheckpoint.NetworkRestored, Windows11ProvisioningVerified = true };

        var running = WallOfLegendsMissionAdmission.Evaluate(state, mission);
        // Moving to MissionComplete, verifying the network reset, completing the mission and
        // ending on the finalization step makes it eligible. The declaration then reports PR-9130,
        // Completed, MissionComplete and both flags true.
        state.ProvisioningCheckpoint = ProvisioningCheckpoint.MissionComplete;
        state.PostProvisionNetworkResetVerified = true;
        mission.Status = EvbedexMissionStatus.Completed;
        mission.LastCompletedStepId = PostProvisionMissionCatalog.MvpFinalization.StepId;
        var sealedMission = WallOfLegendsMissionAdmission.Evaluate(state, mission);
        var declaration = WallOfLegendsMissionAdmission.CreateCompletionDeclaration(state, mission);

        Assert.False(running.Eligible);
        Assert.True(sealedMission.Eligible);
        Assert.Equal(new WallOfLegendsCompletionDeclaration("PR-9130", "Completed", "MissionComplete", true, true), declaration);
    }

    [Fact]
    public async Task WallHandoffRefusalIsMappedToItsOutcome()
    {
        // A 403 is mapped to a result carrying the server's outcome rather than thrown, and no
        // join URI is given.
        var client = new WallOfLegendsApiClient(new HttpClient(new Handler(_ => Json(HttpStatusCode.Forbidden,
            "{\"success\":false,\"outcome\":\"not-entitled\",\"message\":\"No licence.\"}"))));
        var profile = new WallOfLegendsPublicProfile("Desk 9", "", 2021, "Desktop", true, "Contoso", "Desk 9", "CPU", "16 GB", "GPU", "1 TB", "Windows 11");
        var request = new WallOfLegendsHandoffRequest("K", "HASH", 1, "1.0.5",
            new WallOfLegendsCompletionDeclaration("PR-9130", "Completed", "MissionComplete", true, true), profile);

        var result = await client.CreateHandoffAsync(request);

        Assert.False(result.Success);
        Assert.Equal("not-entitled", result.Outcome);
        Assert.Null(result.JoinUri);
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Records the request before asking the delegate for an answer, so even a throwing answer
    /// leaves a recorded request. A request with no content is recorded with an empty body.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<(Uri Uri, string Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add((request.RequestUri!, request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken)));
            return answer(request);
        }
    }
}
