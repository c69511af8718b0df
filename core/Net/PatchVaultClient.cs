using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using PatchVault.Core.Diagnostics;

namespace PatchVault.Core.Net;

public enum PairStatus
{
    Ok,
    Rejected,
    TransportError,
}

/// <summary>What redeeming a pairing code gave: a token and the account, or the service's reason.</summary>
public sealed record PairOutcome(PairStatus Status, string? Token, string? Account, string? Error)
{
    public bool Ok => Status == PairStatus.Ok;
}

public enum UploadStatus
{
    Sent,

    /// <summary>The service read the character and will not take it; sending it again will not help.</summary>
    Refused,

    /// <summary>The service does not know the token.</summary>
    Unauthorized,
}

public sealed record UploadOutcome(UploadStatus Status, string? Error);

/// <summary>
/// The PatchVault web service's HTTP API. A network fault, or an answer the contract does not
/// name, is thrown as <see cref="HttpRequestException"/> for the caller to handle.
/// </summary>
public sealed class PatchVaultClient : IDisposable
{
    public const string DefaultBaseUrl = "https://patchvault.example/";

    private readonly HttpClient _http;
    private readonly ILog _log;

    public PatchVaultClient(Uri? baseUrl, ILog? log = null)
    {
        _log = log ?? NullLog.Instance;
        var address = (baseUrl ?? new Uri(DefaultBaseUrl)).ToString();
        // Without the trailing slash, relative paths would replace the last segment of the address.
        _http = new HttpClient { BaseAddress = new Uri(address.EndsWith('/') ? address : address + "/"), Timeout = TimeSpan.FromSeconds(30) };
    }

    public Uri BaseAddress => _http.BaseAddress!;

    /// <summary>"ab-12 cd " gives "AB12CD": what people type, as the service reads it.</summary>
    public static string NormalisePairingCode(string code) =>
        code.Trim().Replace(" ", string.Empty).Replace("-", string.Empty).ToUpperInvariant();

    /// <summary>Six letters or digits once normalised.</summary>
    public static bool LooksLikePairingCode(string code)
    {
        var normalised = NormalisePairingCode(code);
        return normalised.Length == 6 && normalised.All(char.IsAsciiLetterOrDigit);
    }

    public async Task<PairOutcome> PairAsync(string code, string deviceName)
    {
        using var response = await _http.PostAsJsonAsync("api/pair", new { code = NormalisePairingCode(code), device = deviceName }).ConfigureAwait(false);
        var body = await ReadBodyAsync(response).ConfigureAwait(false);

        if (response.IsSuccessStatusCode)
        {
            return new PairOutcome(PairStatus.Ok, (string?)body?["token"], (string?)body?["account"], null);
        }

        var error = (string?)body?["error"] ?? $"The service answered {(int)response.StatusCode}.";
        return response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotFound
            ? new PairOutcome(PairStatus.Rejected, null, null, error)
            : new PairOutcome(PairStatus.TransportError, null, null, error);
    }

    /// <summary>Sends one character's data, as the addon wrote it, for the token's account.</summary>
    public async Task<UploadOutcome> UploadCharacterAsync(string token, string character, string account, JsonNode data)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/characters")
        {
            Content = JsonContent.Create(new JsonObject { ["character"] = character, ["account"] = account, ["data"] = data.DeepClone() }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await _http.SendAsync(request).ConfigureAwait(false);
        switch (response.StatusCode)
        {
            case HttpStatusCode.Unauthorized:
                return new UploadOutcome(UploadStatus.Unauthorized, "The service no longer accepts this PC's pairing. Pair it again.");
            case HttpStatusCode.BadRequest:
                var body = await ReadBodyAsync(response).ConfigureAwait(false);
                _log.Warn($"The service refused {character}: {body?["error"]}");
                return new UploadOutcome(UploadStatus.Refused, (string?)body?["error"] ?? "The service refused this character.");
            default:
                response.EnsureSuccessStatusCode();
                return new UploadOutcome(UploadStatus.Sent, null);
        }
    }

    /// <summary>The answer's JSON object, or null when it has none.</summary>
    private static async Task<JsonObject?> ReadBodyAsync(HttpResponseMessage response)
    {
        try
        {
            return JsonNode.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public void Dispose() => _http.Dispose();
}
