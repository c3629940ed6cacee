/*
 * Browser sign-in for Google and Microsoft. Each call reloads the settings file and runs
 * LinuxOAuthFlow.RunAsync with that provider's authorize URL, token URL and client id, getting
 * back the raw id token. The Google wrapper also reads the email from the token's payload. The
 * Microsoft wrapper returns only the token and turns any failure except cancellation into
 * LinuxMicrosoftOAuthException, which keeps a short message for the user apart from diagnostic
 * text. RunAsync opens the system browser, waits for the provider's redirect on a loopback
 * listener and exchanges the code with a PKCE verifier.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace pl.elmetix.MyDeskViewerL;

internal sealed record LinuxGoogleIdentity(string Email, string IdToken);

/// <summary>
/// PublicMessage is the same text as Message; DiagnosticDetails holds the underlying error for
/// logs.
/// </summary>
internal sealed class LinuxMicrosoftOAuthException : Exception
{
    public LinuxMicrosoftOAuthException(string publicMessage, string diagnosticDetails, Exception? inner = null)
        : base(publicMessage, inner)
    {
        PublicMessage = publicMessage;
        DiagnosticDetails = diagnosticDetails;
    }

    public string PublicMessage { get; }
    public string DiagnosticDetails { get; }
}

internal static class LinuxGoogleOAuth
{
    public static async Task<LinuxGoogleIdentity> SignInAsync(Action<string> status, CancellationToken ct)
    {
        AppConfig config = AppConfig.Load();
        string idToken = await LinuxOAuthFlow.RunAsync("Google", config.GoogleAuthorizeUrl, config.GoogleTokenUrl, config.GoogleClientId, status, ct);
        return new LinuxGoogleIdentity(LinuxOAuthFlow.ReadEmail(idToken), idToken);
    }
}

internal static class LinuxMicrosoftOAuth
{
    public static async Task<string> SignInAsync(Action<string> status, CancellationToken ct)
    {
        AppConfig config = AppConfig.Load();
        try
        {
            return await LinuxOAuthFlow.RunAsync("Microsoft", config.MicrosoftAuthorizeUrl, config.MicrosoftTokenUrl, config.MicrosoftClientId, status, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new LinuxMicrosoftOAuthException("Microsoft sign-in did not complete. Try again.", "Microsoft OAuth failed: " + ex.Message, ex);
        }
    }
}

/// <summary>
/// Authorization-code sign-in with PKCE: the system browser opens the provider's page, the provider
/// sends it back to a one-time listener on 127.0.0.1, and the code is exchanged for an id token.
/// </summary>
internal static class LinuxOAuthFlow
{
    public static async Task<string> RunAsync(string provider, string authorizeUrl, string tokenUrl, string clientId, Action<string> status, CancellationToken ct)
    {
        // Missing settings throw before any port is opened or the browser is launched.
        if (string.IsNullOrWhiteSpace(authorizeUrl) || string.IsNullOrWhiteSpace(tokenUrl) || string.IsNullOrWhiteSpace(clientId))
            throw new InvalidOperationException($"{provider} sign-in is not set up: add its client id and endpoints to {AppConfig.SettingsPath}.");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The five-minute limit covers both the wait for the browser redirect and the token
        // exchange.
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        // Binding port 0 lets the system choose a free loopback port. The probe is stopped so
        // HttpListener can take that port.
        var portProbe = new TcpListener(IPAddress.Loopback, 0);
        portProbe.Start();
        int port = ((IPEndPoint)portProbe.LocalEndpoint).Port;
        portProbe.Stop();
        string redirectUri = $"http://127.0.0.1:{port}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirectUri);
        listener.Start();

        // 16 random bytes give a 22-character state. The 32-byte verifier is 43 characters. The
        // challenge is the SHA-256 of the verifier's ASCII bytes, also base64url without padding,
        // as S256 requires.
        string state = Base64Url(RandomNumberGenerator.GetBytes(16));
        string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // "&" is used when the configured authorize URL already has a query, otherwise "?".
        string url = authorizeUrl + (authorizeUrl.Contains('?') ? "&" : "?")
            + $"client_id={Uri.EscapeDataString(clientId)}&redirect_uri={Uri.EscapeDataString(redirectUri)}&response_type=code"
            + $"&scope=openid%20email&state={state}&code_challenge={challenge}&code_challenge_method=S256";
        status($"Waiting for {provider} sign-in in your browser...");
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        HttpListenerContext context;
        // On timeout or cancellation the registration stops the listener, which makes
        // GetContextAsync throw. The filter rethrows caller cancellation as
        // OperationCanceledException and anything else as TimeoutException.
        using (timeout.Token.Register(listener.Stop))
        {
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (timeout.IsCancellationRequested) { ct.ThrowIfCancellationRequested(); throw new TimeoutException($"{provider} sign-in timed out."); }
        }
        string? code = context.Request.QueryString["code"];
        // The redirect counts only if it returns the same state and a non-empty code.
        bool valid = context.Request.QueryString["state"] == state && !string.IsNullOrEmpty(code);
        // The browser gets a page even on failure, so the tab does not hang before the exception
        // below.
        byte[] page = Encoding.UTF8.GetBytes(valid ? "<html><body>Sign-in finished. You can close this window.</body></html>" : "<html><body>Sign-in failed.</body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(page, ct);
        context.Response.Close();
        if (!valid)
            throw new InvalidOperationException($"{provider} did not return a sign-in code: {context.Request.QueryString["error"] ?? "state mismatch"}.");

        status($"Completing {provider} sign-in...");
        using var http = new HttpClient();
        using HttpResponseMessage response = await http.PostAsync(tokenUrl, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code!,
            ["redirect_uri"] = redirectUri,
            ["client_id"] = clientId,
            ["code_verifier"] = verifier
        }), timeout.Token);
        string body = await response.Content.ReadAsStringAsync(timeout.Token);
        using JsonDocument json = JsonDocument.Parse(body);
        // A failed status, a missing id_token or an empty one all throw, with the provider's
        // response body in the message.
        if (!response.IsSuccessStatusCode || !json.RootElement.TryGetProperty("id_token", out JsonElement idToken) || idToken.GetString() is not { Length: > 0 } token)
            throw new InvalidOperationException($"{provider} token exchange failed (HTTP {(int)response.StatusCode}): {body}");
        return token;
    }

    public static string ReadEmail(string idToken)
    {
        // An id token is three dot-separated base64url parts, and the middle one holds the claims.
        // Padding is restored to a multiple of four: a 10-character payload gets (4 - 2) % 4 = 2
        // '=' characters, while a 12-character one gets none. A token with no middle part gives
        // empty input, which the JSON parser rejects with an exception.
        string payload = idToken.Split('.').ElementAtOrDefault(1) ?? "";
        byte[] bytes = Convert.FromBase64String(payload.Replace('-', '+').Replace('_', '/').PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='));
        using JsonDocument json = JsonDocument.Parse(bytes);
        // A payload without an email claim, or with a null one, gives "".
        return json.RootElement.TryGetProperty("email", out JsonElement email) ? email.GetString() ?? "" : "";
    }

    /// <summary>
    /// Base64url: the padding is dropped and '+' and '/' become '-' and '_'.
    /// </summary>
    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
