/*
 * Wraps the account HTTP API. Each public call builds a GET or a JSON POST and sends it through
 * one HttpClient, whose base address comes from an environment variable. The reply is read with
 * web JSON settings. Any non-success status passes through ThrowIfFailedAsync and becomes
 * EViewApiException, carrying the server's code and message when the body has them. The bearer
 * token is fixed when the instance is built. The DTO classes mirror request and reply bodies, and
 * most reply types extend EViewApiResult.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace pl.elmetix.eViewCore;

/// <summary>
/// Client of the account API. The base address comes from the EVIEW_API_URL environment variable;
/// the access token, where given, is sent as a bearer token. Any HTTP error becomes an
/// EViewApiException with the status and the server's code.
/// </summary>
public class api : IDisposable
{
    public const string BaseUrlVariable = "EVIEW_API_URL";
    /// <summary>
    /// Web defaults write camelCase names and match reply fields in any case, so MachineId goes out
    /// as machineId; null properties are still written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client for the life of the instance; its default headers hold the token, so every
    /// request from this instance carries it.
    /// </summary>
    private readonly HttpClient http;

    /// <summary>
    /// Creates a client that sends no Authorization header.
    /// </summary>
    public api() : this(null)
    {
    }

    public api(string? accessToken)
    {
        string baseUrl = Environment.GetEnvironmentVariable(BaseUrlVariable) ?? "";
        if (!Uri.TryCreate(baseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out Uri? baseAddress) || baseAddress.Scheme is not ("http" or "https"))
            throw new InvalidOperationException($"The account API address is not set: set the environment variable {BaseUrlVariable} (for example http://127.0.0.1:5080).");
        // The 30-second timeout covers each whole request; when it passes, HttpClient throws
        // TaskCanceledException, not EViewApiException.
        http = new HttpClient { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(30) };
        // A null or blank token leaves the header unset instead of sending an empty bearer value.
        if (!string.IsNullOrWhiteSpace(accessToken))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    public void Dispose()
    {
        // After this, any call on the instance fails with ObjectDisposedException from the client.
        http.Dispose();
        GC.SuppressFinalize(this);
    }

    // Sign-in.
    public Task<EViewApiLoginResponse> LoginWithPasswordAsync(string email, string password, CancellationToken ct = default)
        => PostAsync<EViewApiLoginResponse>("api/auth/password", new { email, password }, ct);

    /// <summary>
    /// The reply has the same shape as a password login, so MfaRequired and ChallengeId apply here
    /// too.
    /// </summary>
    public Task<EViewApiLoginResponse> LoginWithGoogleAsync(string idToken, CancellationToken ct = default)
        => PostAsync<EViewApiLoginResponse>("api/auth/google", new { idToken }, ct);

    public Task<EViewApiLoginResponse> LoginWithMicrosoftAsync(string idToken, CancellationToken ct = default)
        => PostAsync<EViewApiLoginResponse>("api/auth/microsoft", new { idToken }, ct);

    /// <summary>
    /// Takes the ChallengeId from an earlier login reply together with the code.
    /// </summary>
    public Task<EViewApiLoginResponse> CompleteMfaLoginAsync(string challengeId, string code, CancellationToken ct = default)
        => PostAsync<EViewApiLoginResponse>("api/auth/mfa", new { challengeId, code }, ct);

    /// <summary>
    /// An empty object is posted so the request still has a JSON body; the reply holds the secret
    /// and its otpauth URI.
    /// </summary>
    public Task<EViewApiMfaSetupResponse> BeginMfaSetupAsync(CancellationToken ct = default)
        => PostAsync<EViewApiMfaSetupResponse>("api/auth/mfa/setup", new { }, ct);

    public Task<EViewApiResult> ConfirmMfaSetupAsync(string code, CancellationToken ct = default)
        => PostAsync<EViewApiResult>("api/auth/mfa/confirm", new { code }, ct);

    public Task<EViewApiResult> DismissMfaSetupSuggestionAsync(CancellationToken ct = default)
        => PostAsync<EViewApiResult>("api/auth/mfa/dismiss", new { }, ct);

    // Account data.
    public Task<EViewApiBootstrapResponse> GetBootstrapAsync(CancellationToken ct = default)
        => SendAsync<EViewApiBootstrapResponse>(new HttpRequestMessage(HttpMethod.Get, "api/bootstrap"), ct);

    /// <summary>
    /// The name goes out as the JSON field "name", not "groupName".
    /// </summary>
    public Task<EViewApiGroupDto> EnsureGroupAsync(string groupName, CancellationToken ct = default)
        => PostAsync<EViewApiGroupDto>("api/groups/ensure", new { name = groupName }, ct);

    /// <summary>
    /// The request is serialized by its runtime type, so every property of
    /// EViewApiPeerUpsertRequest is sent.
    /// </summary>
    public Task<EViewApiPeerDto> UpsertPeerAsync(EViewApiPeerUpsertRequest request, CancellationToken ct = default)
        => PostAsync<EViewApiPeerDto>("api/peers/upsert", request, ct);

    /// <summary>
    /// The password travels in the JSON body, never in the URL; the outcome is in Granted.
    /// </summary>
    public Task<EViewApiMachinePasswordVerifyResponse> VerifyMachinePasswordAsync(int clientId, int targetId, string deviceId, string login, string password, CancellationToken ct)
        => PostAsync<EViewApiMachinePasswordVerifyResponse>("api/machine/verify-password", new { clientId, targetId, deviceId, login, password }, ct);

    public Task<EViewApiMachineAliasResolveResponse> ResolveMachineAliasAsync(string alias, CancellationToken ct)
        => PostAsync<EViewApiMachineAliasResolveResponse>("api/machine/alias/resolve", new { alias }, ct);

    // This computer, identified by its machine id and secret.
    public Task<EViewApiFriendlyMachineIdResponse> GetOrCreateFriendlyMachineIdAsync(string machineId, string machineSecret, string language, CancellationToken ct)
        => PostAsync<EViewApiFriendlyMachineIdResponse>("api/machine/friendly-id", new EViewApiMachineRequest { MachineId = machineId, MachineSecret = machineSecret, Language = language }, ct);

    /// <summary>
    /// Each machine call sends the same request type with only the fields it needs set.
    /// </summary>
    public Task<EViewApiMachineAccessPasswordResponse> GetMachineAccessPasswordAsync(string machineId, string machineSecret, CancellationToken ct)
        => PostAsync<EViewApiMachineAccessPasswordResponse>("api/machine/password/get", new EViewApiMachineRequest { MachineId = machineId, MachineSecret = machineSecret }, ct);

    public Task<EViewApiMachineAccessPasswordResponse> SetMachineAccessPasswordAsync(string machineId, string machineSecret, string password, CancellationToken ct)
        => PostAsync<EViewApiMachineAccessPasswordResponse>("api/machine/password/set", new EViewApiMachineRequest { MachineId = machineId, MachineSecret = machineSecret, Password = password }, ct);

    public Task<EViewApiMachineAccessPreferenceResponse> GetMachineAccessPreferenceAsync(string machineId, string machineSecret, CancellationToken ct)
        => PostAsync<EViewApiMachineAccessPreferenceResponse>("api/machine/preference/get", new EViewApiMachineRequest { MachineId = machineId, MachineSecret = machineSecret }, ct);

    /// <summary>
    /// Only the set call fills AllowWithoutPrompt; the get call leaves it null.
    /// </summary>
    public Task<EViewApiMachineAccessPreferenceResponse> SetMachineAccessPreferenceAsync(string machineId, string machineSecret, bool allowWithoutPrompt, CancellationToken ct)
        => PostAsync<EViewApiMachineAccessPreferenceResponse>("api/machine/preference/set", new EViewApiMachineRequest { MachineId = machineId, MachineSecret = machineSecret, AllowWithoutPrompt = allowWithoutPrompt }, ct);

    public Task<EViewApiMachineAliasResponse> GetMachineAliasAsync(string machineId, string machineSecret, CancellationToken ct)
        => PostAsync<EViewApiMachineAliasResponse>("api/machine/alias/get", new EViewApiMachineRequest { MachineId = machineId, MachineSecret = machineSecret }, ct);

    /// <summary>
    /// Check and set post the same body; only the path and the reply type differ.
    /// </summary>
    public Task<EViewApiMachineAliasCheckResponse> CheckMachineAliasAsync(string machineId, string machineSecret, string alias, CancellationToken ct)
        => PostAsync<EViewApiMachineAliasCheckResponse>("api/machine/alias/check", new EViewApiMachineRequest { MachineId = machineId, MachineSecret = machineSecret, Alias = alias }, ct);

    public Task<EViewApiMachineAliasResponse> SetMachineAliasAsync(string machineId, string machineSecret, string alias, CancellationToken ct)
        => PostAsync<EViewApiMachineAliasResponse>("api/machine/alias/set", new EViewApiMachineRequest { MachineId = machineId, MachineSecret = machineSecret, Alias = alias }, ct);

    // Updates.
    public Task<EViewApiUpdateManifestResponse> GetUpdateManifestAsync(string appKind, int updateType, string platform, CancellationToken ct)
        => SendAsync<EViewApiUpdateManifestResponse>(new HttpRequestMessage(HttpMethod.Get,
            $"api/update/manifest?appKind={Uri.EscapeDataString(appKind)}&updateType={updateType.ToString(CultureInfo.InvariantCulture)}&platform={Uri.EscapeDataString(platform)}"), ct);

    /// <summary>
    /// The bytes are read whole into memory and fail through the same error path as JSON calls. The
    /// hash goes only into the query string; the bytes come back as the server sent them.
    /// </summary>
    public async Task<byte[]> DownloadUpdateFileAsync(long fileId, string sha256, CancellationToken ct)
    {
        // A null hash becomes an empty query value; the id is formatted with the invariant
        // culture.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/update/files/{fileId.ToString(CultureInfo.InvariantCulture)}?sha256={Uri.EscapeDataString(sha256 ?? "")}");
        using HttpResponseMessage response = await http.SendAsync(request, ct);
        await ThrowIfFailedAsync(response, ct);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// GetType serializes the runtime type, so anonymous objects keep all their members; a null
    /// body throws NullReferenceException before anything is sent.
    /// </summary>
    private Task<T> PostAsync<T>(string path, object body, CancellationToken ct)
        => SendAsync<T>(new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body, body.GetType(), options: Json) }, ct);

    /// <summary>
    /// Takes ownership of the request and disposes it together with the response.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        using (request)
        using (HttpResponseMessage response = await http.SendAsync(request, ct))
        {
            await ThrowIfFailedAsync(response, ct);
            // A body that is JSON null yields the empty_response error; a body that is not JSON
            // throws JsonException unchanged.
            return await response.Content.ReadFromJsonAsync<T>(Json, ct)
                ?? throw new EViewApiException(response.StatusCode, "empty_response", "The account API returned no data.");
        }
    }

    private static async Task ThrowIfFailedAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Any 2xx status counts as success.
        if (response.IsSuccessStatusCode)
            return;
        // Fallbacks use the bare status number: a 404 with no usable body becomes code http_404
        // and message "The account API answered HTTP 404.".
        string code = "http_" + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture);
        string message = $"The account API answered HTTP {(int)response.StatusCode}.";
        // Reading the error body is best effort: non-JSON or unsupported content is swallowed and
        // the fallbacks stay.
        try
        {
            EViewApiResult? error = await response.Content.ReadFromJsonAsync<EViewApiResult>(Json, ct);
            // Only non-blank values replace a fallback, so a body with just a message keeps the
            // http_NNN code.
            if (!string.IsNullOrWhiteSpace(error?.Code))
                code = error.Code;
            if (!string.IsNullOrWhiteSpace(error?.Message))
                message = error.Message;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
        }
        throw new EViewApiException(response.StatusCode, code, message);
    }
}

/// <summary>
/// Carries the HTTP status and a short code beside the message; Code is never null.
/// </summary>
public sealed class EViewApiException : Exception
{
    public EViewApiException(HttpStatusCode statusCode, string code, string message) : base(message)
    {
        StatusCode = statusCode;
        Code = code ?? "";
    }

    public HttpStatusCode StatusCode { get; }
    public string Code { get; }
}

/// <summary>
/// Base of most replies; its Code and Message are also the error shape that ThrowIfFailedAsync
/// reads.
/// </summary>
public class EViewApiResult
{
    public bool Ok { get; set; }
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>
/// Null optional fields are still sent as JSON nulls, since the options do not ignore them.
/// </summary>
public sealed class EViewApiMachineRequest
{
    public string MachineId { get; set; } = "";
    public string MachineSecret { get; set; } = "";
    public string? Password { get; set; }
    public bool? AllowWithoutPrompt { get; set; }
    public string? Alias { get; set; }
    public string? Language { get; set; }
}

/// <summary>
/// ChallengeId pairs with the challengeId parameter of CompleteMfaLoginAsync.
/// </summary>
public sealed class EViewApiLoginResponse : EViewApiResult
{
    public string Token { get; set; } = "";
    public string Email { get; set; } = "";
    public bool MfaRequired { get; set; }
    public string ChallengeId { get; set; } = "";
    /// <summary>
    /// Its Kind follows the text: a trailing Z gives Utc, and no offset gives Unspecified.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; }
    public bool MfaSetupSuggested { get; set; }
}

public sealed class EViewApiMfaSetupResponse : EViewApiResult
{
    public string Secret { get; set; } = "";
    public string OtpAuthUri { get; set; } = "";
}

public sealed class EViewApiBootstrapResponse : EViewApiResult
{
    public List<EViewApiGroupDto> Groups { get; set; } = new();
    public List<EViewApiPeerDto> Peers { get; set; } = new();
}

public sealed class EViewApiGroupDto
{
    /// <summary>
    /// Ids are held as double and sent back the same way in EViewApiPeerUpsertRequest.
    /// </summary>
    public double Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class EViewApiPeerDto
{
    public double Id { get; set; }
    public string MachineId { get; set; } = "";
    public string UserMachine { get; set; } = "";
    public string OwnName { get; set; } = "";
    public double GroupId { get; set; }
    public string GroupName { get; set; } = "";
    public int Merge { get; set; }
    public string AccessPassword { get; set; } = "";
}

public sealed class EViewApiPeerUpsertRequest
{
    public double PeerId { get; set; }
    public string MachineId { get; set; } = "";
    public string UserMachine { get; set; } = "";
    public string OwnName { get; set; } = "";
    public double GroupId { get; set; }
    public string GroupName { get; set; } = "";
    public int Merge { get; set; }
    public string AccessPassword { get; set; } = "";
}

public sealed class EViewApiMachinePasswordVerifyResponse : EViewApiResult
{
    public bool Granted { get; set; }
}

public sealed class EViewApiFriendlyMachineIdResponse : EViewApiResult
{
    public string? FriendlyId { get; set; }
}

public sealed class EViewApiMachineAliasResolveResponse : EViewApiResult
{
    public bool Found { get; set; }
    public string? MachineId { get; set; }
}

public sealed class EViewApiMachineAccessPasswordResponse : EViewApiResult
{
    public string Password { get; set; } = "";
}

public sealed class EViewApiMachineAccessPreferenceResponse : EViewApiResult
{
    public bool AllowWithoutPrompt { get; set; }
}

public sealed class EViewApiMachineAliasResponse : EViewApiResult
{
    public string Alias { get; set; } = "";
}

public sealed class EViewApiMachineAliasCheckResponse : EViewApiResult
{
    public bool Available { get; set; }
}

public sealed class EViewApiUpdateManifestResponse : EViewApiResult
{
    public int UpdateType { get; set; }
    /// <summary>
    /// Stays MinValue when the reply omits the field.
    /// </summary>
    public DateTime ServerUtc { get; set; } = DateTime.MinValue;
    public DateTime GenerationUtc { get; set; } = DateTime.MinValue;
    public string Platform { get; set; } = "";
    public string NormalVersion { get; set; } = "";
    public string BetaVersion { get; set; } = "";
    public List<EViewApiUpdateFileDto> Files { get; set; } = new();
}

public sealed class EViewApiUpdateFileDto
{
    public long Id { get; set; }
    public string AppKind { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long SizeBytes { get; set; }
    /// <summary>
    /// FileName, Version, SizeBytes, Sha256 and Signature match the parameters of
    /// UpdateIntegrity.VerifySignatureBase64.
    /// </summary>
    public string Signature { get; set; } = "";
    public int UpdateType { get; set; }
}
