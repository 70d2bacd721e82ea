using System.Net;

namespace Fortress.Tests;

/// <summary>Answers HTTP requests from a test's own table, by the start of the URL; anything else is a 404.</summary>
public sealed class TestHttp : HttpMessageHandler
{
    private readonly List<(string Prefix, Func<HttpRequestMessage, HttpResponseMessage> Answer)> _routes = [];

    public List<HttpRequestMessage> Requests { get; } = [];

    public TestHttp On(string prefix, HttpStatusCode status, string body = "", params (string Name, string Value)[] headers)
        => On(prefix, _ =>
        {
            var r = new HttpResponseMessage(status) { Content = new StringContent(body) };
            foreach (var (name, value) in headers) r.Headers.TryAddWithoutValidation(name, value);
            return r;
        });

    public TestHttp On(string prefix, Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        _routes.Insert(0, (prefix, answer));
        return this;
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request);
        var url = request.RequestUri!.ToString();
        var route = _routes.FirstOrDefault(r => url.StartsWith(r.Prefix, StringComparison.Ordinal));
        return Task.FromResult(route.Answer?.Invoke(request) ?? new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    public HttpClient Client() => new(this, disposeHandler: false);
}
