// Stand-in for the account API (HTTP/JSON) and for the Google and Microsoft sign-in providers.
// Every answer comes from StubState; errors are an HTTP status with {ok:false, code, message}.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using pl.elmetix.eViewCore;

namespace eViewStub;

public static class StubApi
{
    private static readonly ConcurrentDictionary<string, (string Provider, string Email, string RedirectUri, string Challenge, string ClientId)> Codes = new();

    private static IResult Error(int status, string code, string message)
        => Results.Json(new { ok = false, code, message }, statusCode: status);

    private static StubAccount? Caller(HttpContext context, StubState state)
    {
        string header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? state.AccountForToken(header[7..].Trim()) : null;
    }

    private static object Session(StubState state, StubAccount account)
        => new { ok = true, token = state.IssueToken(account.Email), email = account.Email, mfaSetupSuggested = account.SuggestMfa && account.MfaSecret.Length == 0 };

    /// <summary>Issues the session, or the MFA challenge when the account has 2FA on.</summary>
    private static object SignIn(StubState state, StubAccount account)
    {
        if (account.MfaSecret.Length == 0)
            return Session(state, account);
        string challengeId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        DateTime expires = DateTime.UtcNow.AddMinutes(5);
        state.Challenges[challengeId] = (account.Email, expires, 0);
        return new { ok = true, mfaRequired = true, challengeId, email = account.Email, expiresAtUtc = expires };
    }

    public static void Map(WebApplication app, StubState state)
    {
        app.MapPost("/api/auth/password", (JsonObject body) =>
        {
            string email = ((string?)body["email"] ?? "").Trim();
            lock (state.Sync)
            {
                state.Accounts.TryGetValue(email, out StubAccount? account);
                if (account != null)
                {
                    account.Failures.RemoveAll(t => t < DateTime.UtcNow.AddMinutes(-5));
                    if (account.Failures.Count >= 5)
                        return Error(429, "too_many_attempts", "Too many sign-in attempts.");
                }
                if (account == null || account.Password != (string?)body["password"])
                {
                    account?.Failures.Add(DateTime.UtcNow);
                    Console.WriteLine($"[api] password sign-in refused for {email}");
                    return Error(401, "invalid_credentials", "Email or password is incorrect.");
                }
                Console.WriteLine($"[api] password sign-in for {email}");
                return Results.Json(SignIn(state, account));
            }
        });

        foreach (string provider in new[] { "google", "microsoft" })
        {
            app.MapPost("/api/auth/" + provider, (JsonObject body) =>
            {
                JsonObject? claims = ReadIdToken(state, (string?)body["idToken"] ?? "", provider);
                if (claims == null)
                    return Error(401, "invalid_id_token", "The id token was not accepted.");
                string email = (string)claims["email"]!;
                lock (state.Sync)
                {
                    if (!state.Accounts.TryGetValue(email, out StubAccount? account))
                    {
                        state.Accounts[email] = account = new StubAccount { Email = email, SuggestMfa = true };
                        account.Groups.Add(new EViewApiGroupDto { Id = 1, Name = "All" });
                    }
                    Console.WriteLine($"[api] {provider} sign-in for {email}");
                    return Results.Json(SignIn(state, account));
                }
            });
        }

        app.MapPost("/api/auth/mfa", (JsonObject body) =>
        {
            string challengeId = (string?)body["challengeId"] ?? "";
            string code = ((string?)body["code"] ?? "").Trim();
            if (!state.Challenges.TryGetValue(challengeId, out var challenge) || challenge.ExpiresUtc < DateTime.UtcNow)
                return Error(403, "mfa_challenge_expired", "The sign-in challenge expired.");
            if (challenge.Attempts >= 5)
                return Error(429, "too_many_attempts", "Too many verification attempts.");
            lock (state.Sync)
            {
                StubAccount account = state.Accounts[challenge.Email];
                bool valid = StubState.VerifyTotp(account.MfaSecret, code) || account.RecoveryCodes.Remove(code);
                if (!valid)
                {
                    state.Challenges[challengeId] = challenge with { Attempts = challenge.Attempts + 1 };
                    return Error(401, "mfa_invalid", "The code is incorrect.");
                }
                state.Challenges.TryRemove(challengeId, out _);
                return Results.Json(Session(state, account));
            }
        });

        app.MapPost("/api/auth/mfa/setup", (HttpContext context) =>
        {
            if (Caller(context, state) is not { } account)
                return Error(401, "unauthorized", "Sign in first.");
            lock (state.Sync)
            {
                account.PendingMfaSecret = OtpNet.Base32Encoding.ToString(RandomNumberGenerator.GetBytes(20));
                return Results.Json(new { ok = true, secret = account.PendingMfaSecret, otpAuthUri = $"otpauth://totp/MyDeskViewer:{Uri.EscapeDataString(account.Email)}?secret={account.PendingMfaSecret}&issuer=MyDeskViewer" });
            }
        });

        app.MapPost("/api/auth/mfa/confirm", (HttpContext context, JsonObject body) =>
        {
            if (Caller(context, state) is not { } account)
                return Error(401, "unauthorized", "Sign in first.");
            lock (state.Sync)
            {
                if (account.PendingMfaSecret.Length == 0 || !StubState.VerifyTotp(account.PendingMfaSecret, ((string?)body["code"] ?? "").Trim()))
                    return Error(401, "mfa_invalid", "The code is incorrect.");
                account.MfaSecret = account.PendingMfaSecret;
                account.PendingMfaSecret = "";
                Console.WriteLine($"[api] 2FA enabled for {account.Email}");
                return Results.Json(new { ok = true });
            }
        });

        app.MapPost("/api/auth/mfa/dismiss", (HttpContext context) =>
        {
            if (Caller(context, state) is not { } account)
                return Error(401, "unauthorized", "Sign in first.");
            account.SuggestMfa = false;
            Console.WriteLine($"[api] 2FA suggestion dismissed for {account.Email}");
            return Results.Json(new { ok = true });
        });

        app.MapGet("/api/bootstrap", (HttpContext context) =>
        {
            if (Caller(context, state) is not { } account)
                return Error(401, "unauthorized", "Sign in first.");
            lock (state.Sync)
                return Results.Json(new EViewApiBootstrapResponse { Ok = true, Groups = account.Groups.ToList(), Peers = account.Peers.ToList() });
        });

        app.MapPost("/api/groups/ensure", (HttpContext context, JsonObject body) =>
            Caller(context, state) is { } account
                ? Results.Json(state.EnsureGroup(account, (string?)body["name"] ?? ""))
                : Error(401, "unauthorized", "Sign in first."));

        app.MapPost("/api/peers/upsert", (HttpContext context, EViewApiPeerUpsertRequest request) =>
        {
            if (Caller(context, state) is not { } account)
                return Error(401, "unauthorized", "Sign in first.");
            if (string.IsNullOrWhiteSpace(request.MachineId) && string.IsNullOrWhiteSpace(request.UserMachine))
                return Error(400, "peer_target_missing", "A machine id or login is required.");
            EViewApiPeerDto peer = state.UpsertPeer(account, request);
            Console.WriteLine($"[api] {account.Email} saved computer {peer.Id} {peer.OwnName} ({peer.MachineId}) in {peer.GroupName}");
            return Results.Json(peer);
        });

        app.MapPost("/api/machine/verify-password", (HttpContext context, JsonObject body) =>
        {
            if (Caller(context, state) is not { } account)
                return Error(401, "unauthorized", "Sign in first.");
            int clientId = (int?)body["clientId"] ?? 0;
            int targetId = (int?)body["targetId"] ?? 0;
            StubMachine? target = StubControlServer.Current?.FindComputer(targetId)?.Machine
                ?? state.FindMachine((string?)body["deviceId"] ?? "");
            if (target == null || !state.MayAccess(account, target))
                return Results.Json(new { ok = false, code = "target_not_found", granted = false });
            bool granted = target.AccessPassword.Length > 0 && target.AccessPassword == (string?)body["password"];
            if (granted)
                state.Grants[(clientId, target.MachineId)] = true;
            Console.WriteLine($"[api] machine password for {target.Name} from client {clientId}: {(granted ? "granted" : "refused")}");
            return Results.Json(new { ok = true, granted });
        });

        app.MapPost("/api/machine/alias/resolve", (JsonObject body) =>
        {
            StubMachine? machine = state.FindMachine(((string?)body["alias"] ?? "").Trim());
            return Results.Json(new { ok = true, found = machine != null, machineId = machine?.MachineId });
        });

        MapMachine(app, state, "friendly-id", (machine, request) => new { ok = true, friendlyId = state.AssignFriendlyId(machine) });
        MapMachine(app, state, "password/get", (machine, request) => new { ok = true, password = machine.AccessPassword });
        MapMachine(app, state, "password/set", (machine, request) =>
        {
            if (request.Password is not { Length: >= 3 and <= 128 } password)
                return new { ok = false, code = "password_invalid", password = "" };
            machine.AccessPassword = password;
            Console.WriteLine($"[api] access password of {machine.MachineId} changed");
            return new { ok = true, code = "", password = machine.AccessPassword };
        });
        MapMachine(app, state, "preference/get", (machine, request) => new { ok = true, allowWithoutPrompt = machine.AllowWithoutPrompt });
        MapMachine(app, state, "preference/set", (machine, request) =>
        {
            machine.AllowWithoutPrompt = request.AllowWithoutPrompt ?? machine.AllowWithoutPrompt;
            Console.WriteLine($"[api] {machine.MachineId} allows connections without password: {machine.AllowWithoutPrompt}");
            return new { ok = true, allowWithoutPrompt = machine.AllowWithoutPrompt };
        });
        MapMachine(app, state, "alias/get", (machine, request) => new { ok = true, alias = machine.Alias });
        MapMachine(app, state, "alias/check", (machine, request) => AliasTaken(state, machine, request.Alias) is { } code
            ? new { ok = code == "alias_taken", code, available = false }
            : new { ok = true, code = "", available = true });
        MapMachine(app, state, "alias/set", (machine, request) =>
        {
            if (AliasTaken(state, machine, request.Alias) is { } code)
                return new { ok = false, code, alias = machine.Alias };
            machine.Alias = request.Alias!;
            Console.WriteLine($"[api] custom id of {machine.MachineId} is now {machine.Alias}");
            return new { ok = true, code = "", alias = machine.Alias };
        });

        app.MapGet("/api/update/manifest", (string appKind, int updateType, string platform) =>
        {
            lock (state.Sync)
            {
                string served = state.UpdateFiles.Any(f => f.Platform == platform && f.Dto.UpdateType == updateType) ? platform : "net8";
                return Results.Json(new EViewApiUpdateManifestResponse
                {
                    Ok = true,
                    UpdateType = updateType,
                    ServerUtc = DateTime.UtcNow,
                    GenerationUtc = state.GenerationUtc.GetValueOrDefault(updateType),
                    Platform = served,
                    NormalVersion = state.NormalVersion,
                    BetaVersion = state.BetaVersion,
                    Files = state.UpdateFiles.Where(f => f.Platform == served && f.Dto.UpdateType == updateType).Select(f => f.Dto).ToList()
                });
            }
        });

        app.MapGet("/api/update/files/{id:long}", (long id, string? sha256) =>
        {
            StubUpdateFile? file;
            lock (state.Sync)
                file = state.UpdateFiles.FirstOrDefault(f => f.Dto.Id == id && (sha256 == null || f.Dto.Sha256 == sha256.ToLowerInvariant()));
            return file == null ? Error(404, "file_not_found", "No such update file.") : Results.Bytes(file.Content, "application/octet-stream");
        });

        // The sign-in providers: authorize sends the browser straight back with a code.
        app.MapGet("/oauth/{provider}/authorize", (string provider, HttpContext context) =>
        {
            var query = context.Request.Query;
            string redirectUri = query["redirect_uri"].ToString();
            if (!state.OAuthUsers.TryGetValue(provider, out string? email) || !Uri.TryCreate(redirectUri, UriKind.Absolute, out Uri? redirect) || !redirect.IsLoopback)
                return Results.BadRequest(new { error = "invalid_request", error_description = "Unknown provider or redirect address." });
            // Unlike Google and Microsoft, no sign-in or consent page is shown. The user is
            // whichever email OAuthUsers holds for the provider.
            string code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            // code_challenge_method is ignored, and the challenge is always checked as S256. The
            // real providers also accept plain.
            Codes[code] = (provider, email, redirectUri, query["code_challenge"].ToString(), query["client_id"].ToString());
            Console.WriteLine($"[{provider}] authorize for {email}, back to {redirectUri}");
            return Results.Redirect($"{redirectUri}?code={code}&state={Uri.EscapeDataString(query["state"].ToString())}");
        });

        app.MapPost("/oauth/{provider}/token", async (string provider, HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            string verifier = form["code_verifier"].ToString();
            string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            // Codes here never expire unless they are redeemed. Real authorization codes lapse
            // after minutes.
            if (!Codes.TryRemove(form["code"].ToString(), out var grant) || grant.Provider != provider
                || grant.RedirectUri != form["redirect_uri"].ToString() || grant.ClientId != form["client_id"].ToString() || grant.Challenge != challenge)
                return Results.BadRequest(new { error = "invalid_grant", error_description = "The code, redirect address, client or verifier does not match." });
            string header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            string payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { iss = "stub-" + provider, aud = grant.ClientId, sub = grant.Email, email = grant.Email, exp = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds() }));
            // This token is signed with HMAC SHA-256 and a key shared with this stub's API. Google
            // and Microsoft sign id tokens with RS256 keys they publish.
            string signature = Base64Url(HMACSHA256.HashData(state.IdTokenKey, Encoding.ASCII.GetBytes(header + "." + payload)));
            // The real token endpoints also return an access token; this one returns only the id
            // token.
            return Results.Json(new { id_token = header + "." + payload + "." + signature, token_type = "Bearer", expires_in = 600 });
        });
    }

    private static string? AliasTaken(StubState state, StubMachine machine, string? alias)
    {
        if (alias is not { Length: >= 3 and <= 32 } || alias.Any(c => c is not (>= 'a' and <= 'z' or >= '0' and <= '9')))
            return "alias_invalid";
        StubMachine? other = state.FindMachine(alias);
        return other != null && other != machine ? "alias_taken" : null;
    }

    private static void MapMachine(WebApplication app, StubState state, string path, Func<StubMachine, EViewApiMachineRequest, object> handle)
    {
        app.MapPost("/api/machine/" + path, (EViewApiMachineRequest request) =>
        {
            var (machine, code) = state.Claim(request.MachineId, request.MachineSecret);
            if (machine == null)
                return code == "machine_secret_mismatch" ? Error(403, code, "The machine secret does not match.") : Results.Json(new { ok = false, code });
            lock (state.Sync)
                return Results.Json(handle(machine, request));
        });
    }

    private static JsonObject? ReadIdToken(StubState state, string idToken, string provider)
    {
        string[] parts = idToken.Split('.');
        if (parts.Length != 3)
            return null;
        byte[] expected = HMACSHA256.HashData(state.IdTokenKey, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(expected, Base64UrlDecode(parts[2])))
                return null;
            JsonObject claims = JsonNode.Parse(Base64UrlDecode(parts[1]))!.AsObject();
            return (string?)claims["iss"] == "stub-" + provider && (long?)claims["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? claims : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static byte[] Base64UrlDecode(string text)
        => Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight(text.Length + (4 - text.Length % 4) % 4, '='));

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
