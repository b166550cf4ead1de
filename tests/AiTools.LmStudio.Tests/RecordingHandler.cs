/*
 * Fake HttpMessageHandler: it appends each request's path and body to Requests and answers every
 * call with a new response built from the same reply text and status.
 */
using System.Net;
using System.Text;

namespace AiTools.LmStudio.Tests;

/// <summary>Istegin govdesini kaydeder, testin verdigi yaniti dondurur (sunucu yok, port yok).</summary>
internal sealed class RecordingHandler(string reply, HttpStatusCode status = HttpStatusCode.OK) : HttpMessageHandler
{
    public List<(string Path, string Body)> Requests { get; } = [];

    public HttpClient Client() => new(this) { BaseAddress = new Uri("http://localhost:1234") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read before replying; Content! means every request sent here must have a
        // body.
        Requests.Add((request.RequestUri!.AbsolutePath, await request.Content!.ReadAsStringAsync(cancellationToken)));
        return new HttpResponseMessage(status) { Content = new StringContent(reply, Encoding.UTF8, "application/json") };
    }
}
