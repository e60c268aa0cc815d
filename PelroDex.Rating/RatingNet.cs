using System.Net.Http.Headers;

namespace PelroDex.Rating;

/// <summary>
/// The rating service's HTTP calls, each bounded by its own timeout. A config read reports a
/// failure as null; posts and uploads throw, and their callers log and swallow it.
/// </summary>
public static class RatingNet
{
    public static readonly TimeSpan ConfigTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan PostTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan UploadTimeout = TimeSpan.FromSeconds(60);

    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>The body and status of a GET, or null when there was no answer in time.</summary>
    public static async Task<(string Value, int Status)?> GetAsync(string url, string userAgent, TimeSpan timeout)
    {
        try
        {
            using var request = Request(HttpMethod.Get, url, userAgent);
            using var cts = new CancellationTokenSource(timeout);
            using HttpResponseMessage response = await Http.SendAsync(request, cts.Token).ConfigureAwait(false);
            return (await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false), (int)response.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>Posts the fields as a form and returns the answer's body.</summary>
    public static async Task<string> PostAsync(string url, IEnumerable<KeyValuePair<string, string>> fields, string userAgent, TimeSpan timeout)
    {
        using var request = Request(HttpMethod.Post, url, userAgent);
        request.Content = new FormUrlEncodedContent(fields);
        return await SendAsync(request, timeout).ConfigureAwait(false);
    }

    /// <summary>Posts the fields and the optional file as multipart form data; returns the trimmed answer.</summary>
    public static async Task<string> UploadAsync(string url, IEnumerable<KeyValuePair<string, string>> fields, byte[]? file,
        string fileName, string userAgent, TimeSpan timeout)
    {
        using var request = Request(HttpMethod.Post, url, userAgent);
        var form = new MultipartFormDataContent();
        foreach (var field in fields)
            form.Add(new StringContent(field.Value ?? string.Empty), field.Key);
        if (file is not null)
        {
            var content = new ByteArrayContent(file);
            content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
            form.Add(content, "log", fileName);
        }
        request.Content = form;
        return (await SendAsync(request, timeout).ConfigureAwait(false)).Trim();
    }

    private static HttpRequestMessage Request(HttpMethod method, string url, string userAgent)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
        return request;
    }

    private static async Task<string> SendAsync(HttpRequestMessage request, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        using HttpResponseMessage response = await Http.SendAsync(request, cts.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
    }
}
