/*
 * Holds this process's account session in static state. Each sign-in path builds its own
 * unauthenticated API client, makes one login call and passes the response to Complete. A 2FA
 * account gets a LinuxMfaChallengeRequiredException instead of a session, and
 * CompleteMfaSessionAsync later finishes that sign-in with the challenge id and a code. Complete
 * stores the token and email and raises Changed. CreateAuthenticatedApi and
 * GetControlSessionCredentials both read that token and throw until a sign-in has succeeded.
 * SignOut empties it again.
 */
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerL;

internal sealed class LinuxLoginSessionInfo
{
    public string Email { get; init; } = "";
    public bool MfaSetupSuggested { get; init; }
}

/// <summary>
/// Carries what the caller needs to ask for a code: pass ChallengeId with the code to
/// CompleteMfaSessionAsync before ExpiresAtUtc.
/// </summary>
internal sealed class LinuxMfaChallengeRequiredException : Exception
{
    public LinuxMfaChallengeRequiredException(string challengeId, string email, DateTime expiresAtUtc)
        : base("Two-factor authentication required.")
    {
        ChallengeId = challengeId;
        Email = email;
        ExpiresAtUtc = expiresAtUtc;
    }

    public string ChallengeId { get; }
    public string Email { get; }
    public DateTime ExpiresAtUtc { get; }
}

internal sealed record LinuxControlSessionCredentials(string Token, string DeviceId);

/// <summary>
/// The signed-in account of this process. Each sign-in path ends in a server session token; an
/// account with 2FA first answers with a challenge.
/// </summary>
internal static class LinuxLoginSessionService
{
    private static string token = "";

    public static string CurrentEmail { get; private set; } = "";
    /// <summary>
    /// Being signed in means only that a non-empty token is stored; the token is not checked
    /// against the server here.
    /// </summary>
    public static bool IsSignedIn => token.Length > 0;
    public static event Action? Changed;

    public static async Task<LinuxLoginSessionInfo> CreatePasswordSessionAsync(string email, string password, CancellationToken ct)
    {
        // The client is disposed as soon as the login call returns; the token it obtained lives on
        // in the static field.
        using var client = new api();
        return Complete(await client.LoginWithPasswordAsync(email, password, ct));
    }

    public static async Task<LinuxLoginSessionInfo> CreateGoogleSessionAsync(string idToken, CancellationToken ct)
    {
        using var client = new api();
        return Complete(await client.LoginWithGoogleAsync(idToken, ct));
    }

    public static async Task<LinuxLoginSessionInfo> CreateMicrosoftSessionAsync(string idToken, CancellationToken ct)
    {
        using var client = new api();
        return Complete(await client.LoginWithMicrosoftAsync(idToken, ct));
    }

    public static async Task<LinuxLoginSessionInfo> CompleteMfaSessionAsync(string challengeId, string code, CancellationToken ct)
    {
        using var client = new api();
        return Complete(await client.CompleteMfaLoginAsync(challengeId, code, ct));
    }

    public static api CreateAuthenticatedApi()
        => IsSignedIn ? new api(token) : throw new InvalidOperationException("Sign in to your MyDeskViewer account first.");

    /// <summary>
    /// The device id is read fresh on every call and is "" when neither machine-id file holds a
    /// parsable id.
    /// </summary>
    public static LinuxControlSessionCredentials GetControlSessionCredentials()
        => IsSignedIn ? new LinuxControlSessionCredentials(token, LinuxIdentity.GetMachineId()) : throw new InvalidOperationException("Sign in to your MyDeskViewer account first.");

    public static void SignOut()
    {
        token = "";
        CurrentEmail = "";
        // Changed is raised even if nobody was signed in.
        Changed?.Invoke();
    }

    private static LinuxLoginSessionInfo Complete(EViewApiLoginResponse response)
    {
        // The challenge is checked first, so an MFA response never replaces the stored token or
        // email.
        if (response.MfaRequired)
            throw new LinuxMfaChallengeRequiredException(response.ChallengeId, response.Email, response.ExpiresAtUtc);
        // A whitespace-only token counts as a refusal; the API's Code is added to the message.
        if (!response.Ok || string.IsNullOrWhiteSpace(response.Token))
            throw new InvalidOperationException("The account API did not open a session: " + response.Code);
        token = response.Token;
        CurrentEmail = response.Email;
        Changed?.Invoke();
        return new LinuxLoginSessionInfo { Email = response.Email, MfaSetupSuggested = response.MfaSetupSuggested };
    }
}
