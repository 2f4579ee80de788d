using System.Net;
using System.Text;
using SyriLio.Platform.Engines.Updater;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Tests;

[Collection("Runtime tree")]
public sealed class UpdaterTests
{
    private static readonly Uri Endpoint = new("https://updates.test/api/platform/updates/manifest");

    [Fact]
    public async Task CheckForUpdatesReportsEveryFailureWithoutLosingTheLastGoodCheck()
    {
        TestRuntimeRoot.ResetWithSkeleton();
        var lastGood = new DateTimeOffset(2026, 11, 30, 8, 0, 0, TimeSpan.Zero);
        File.WriteAllText(Path.Combine(RuntimePaths.StateContinuity, "updater-last-successful-check.json"),
            $"{{\"LastSuccessfulCheckUtc\":\"{lastGood:O}\"}}");
        var otherKeyEnvelope =
            $"{{\"schemaVersion\":1,\"signatureAlgorithm\":\"RSA-PSS-SHA256\",\"payloadBase64\":\"{Convert.ToBase64String(Encoding.UTF8.GetBytes("{}"))}\",\"manifestSignature\":\"{Convert.ToBase64String(new byte[512])}\"}}";

        (Func<HttpRequestMessage, HttpResponseMessage> Answer, UpdateAvailabilityDisposition Expected, string Detail)[] cases =
        [
            (_ => throw new HttpRequestException("No route to host."), UpdateAvailabilityDisposition.Unknown, "could not be reached"),
            (_ => new HttpResponseMessage(HttpStatusCode.NotFound), UpdateAvailabilityDisposition.Unknown, "HTTP 404"),
            (_ => Json(otherKeyEnvelope), UpdateAvailabilityDisposition.ManifestRejected, "signature verification failed"),
            (_ => Json("{\"schemaVersion\":"), UpdateAvailabilityDisposition.ManifestRejected, "JSON is invalid")
        ];
        foreach (var (answer, expected, detail) in cases)
        {
            var handler = new Handler(answer);
            var engine = new UpdaterEngine(new HttpClient(handler), Endpoint);

            var snapshot = await engine.CheckAsync();

            Assert.Equal(expected, snapshot.Disposition);
            Assert.Contains(detail, snapshot.Detail);
            Assert.Equal(lastGood, snapshot.CheckedUtc);
            Assert.Contains("channel=stable", handler.RequestUri!.Query);
        }
    }

    [Fact]
    public void UpdateNowRefusesWhenTheUpdateHostIsNotBesideThePlatform()
    {
        var available = UpdateAvailabilitySnapshot.NotChecked("1.0.5") with
        {
            Disposition = UpdateAvailabilityDisposition.Available, TargetVersion = "1.0.6", ReleaseId = "rel-1.0.6"
        };

        Assert.False(UpdaterHostLauncher.TryLaunch(available, out var detail));
        Assert.Contains("SyriLio.UpdateHost.exe is missing", detail);
    }

    private static HttpResponseMessage Json(string body) =>
        new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public Uri? RequestUri { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            RequestUri = request.RequestUri;
            return Task.FromResult(answer(request));
        }
    }
}
