using System.Net.Http.Json;
using System.Text.Json;

namespace ImapMigration.Core.License;

/// <summary>
/// Asks the activation server to activate a key on this machine: a form POST to "activate" under
/// the HTTP client's base address, answered with JSON {"result": ..., "activationKey": ...}.
/// An answer the client cannot read counts as a server error; a network failure is thrown.
/// </summary>
public sealed class ActivationClient
{
    private readonly HttpClient _http;

    public ActivationClient(HttpClient http)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    public async Task<ActivationServerResponse> SendAsync(string key, string hardwareId, string email, string version, CancellationToken ct)
    {
        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["product"] = ProductInfo.ShortName,
            ["key"] = key,
            ["hid"] = hardwareId,
            ["email"] = email,
            ["version"] = version,
        });
        using HttpResponseMessage response = await _http.PostAsync("activate", form, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return new ActivationServerResponse { Result = ActivationResult.ServerError };
        }

        try
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(ct).ConfigureAwait(false);
            return new ActivationServerResponse
            {
                Result = body.TryGetProperty("result", out JsonElement result)
                         && Enum.TryParse(result.GetString(), ignoreCase: true, out ActivationResult parsed)
                    ? parsed
                    : ActivationResult.ServerError,
                ActivationKey = body.TryGetProperty("activationKey", out JsonElement activation) ? activation.GetString() : null,
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return new ActivationServerResponse { Result = ActivationResult.ServerError };
        }
    }
}
