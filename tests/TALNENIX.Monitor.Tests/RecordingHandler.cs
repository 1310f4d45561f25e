using System.Net;
using System.Text.Json;

namespace TALNENIX.Monitor.Tests;

/// <summary>
/// Stands in for the network in the container: records each request the sender makes and answers
/// with the queued status codes in turn, then 202. An answer of 0 waits until the request is cancelled.
/// </summary>
internal sealed class RecordingHandler : HttpMessageHandler
{
    public Queue<int> Answers { get; } = new();
    public List<(string Url, string? Authorization, string? ContentType, string Body)> Requests { get; } = new();

    public List<JsonElement> Events => Requests
        .SelectMany(r => JsonDocument.Parse(r.Body).RootElement.GetProperty("events").EnumerateArray())
        .ToList();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = await request.Content!.ReadAsStringAsync(cancellationToken);
        int answer;
        lock (Requests)
        {
            Requests.Add((request.RequestUri!.ToString(), request.Headers.Authorization?.ToString(),
                request.Content.Headers.ContentType?.MediaType, body));
            answer = Answers.TryDequeue(out var queued) ? queued : 202;
        }
        if (answer == 0) await Task.Delay(Timeout.Infinite, cancellationToken);
        return new HttpResponseMessage((HttpStatusCode)answer);
    }
}
