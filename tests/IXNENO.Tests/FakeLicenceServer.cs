using System.Net;
using System.Net.Http;
using System.Text;

namespace IXNENO.Tests;

/// <summary>
/// Plays the licence server for LemonSqueezyLicenseService's handler parameter, and the update feed
/// for UpdateChecker's: records the path of each request and answers it with the given function,
/// which may also throw as an unreachable or silent server would.
/// </summary>
internal sealed class FakeLicenceServer : HttpMessageHandler
{
    private readonly Func<(HttpStatusCode Code, string Json)> _answer;
    private readonly List<string> _paths = new();

    public FakeLicenceServer(Func<(HttpStatusCode, string)> answer) => _answer = answer;

    public static FakeLicenceServer Unreachable() =>
        new(() => throw new HttpRequestException("No such host is known."));

    /// <summary>The server answers refusals with 400 and a JSON body.</summary>
    public static FakeLicenceServer Answering(string json, HttpStatusCode code = HttpStatusCode.BadRequest) =>
        new(() => (code, json));

    public IReadOnlyList<string> Paths { get { lock (_paths) return _paths.ToList(); } }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        lock (_paths) _paths.Add(request.RequestUri.AbsolutePath);
        var (code, json) = _answer();
        return Task.FromResult(new HttpResponseMessage(code) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
    }
}
