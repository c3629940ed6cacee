/*
 * Exercises the Linux desktop client against the stub account server from the shared Stub helper.
 * It covers password, two-factor and browser OAuth sign-in, the login, computer-list, add and edit
 * windows run headless, QR sharing and scanning, this machine's password, alias and friendly ID,
 * interface scaling, localisation and debug logging. Many tests read Stub.Host first so the server
 * is running, and call Stub.SignInAsync or Stub.Config to start from a signed-in session or from
 * reset settings. UI tests find controls by walking the logical tree and wait on asynchronous work
 * with Ui.UntilAsync. Sessions, settings and stub state are static and shared, so tests that
 * change them reset them afterwards.
 */
using System.Net;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using OtpNet;
using pl.elmetix.eViewCore;
using pl.elmetix.MyDeskViewerL;
using Xunit;

namespace MyDeskViewer.Tests;

public class ClientTests
{
    [Fact]
    public async Task PasswordSignInWithTwoFactorChallenge()
    {
        // Stub.Host is read only for its side effect: the stub server is up before the first
        // sign-in call.
        _ = Stub.Host;
        // This account has two-factor on, so a correct password yields no session. Instead it
        // throws a challenge that carries its ID, the account email and an expiry that must lie in
        // the future.
        var challenge = await Assert.ThrowsAsync<LinuxMfaChallengeRequiredException>(() => LinuxLoginSessionService.CreatePasswordSessionAsync("bob@example.com", "bob-pass-2026", default));
        Assert.Equal("bob@example.com", challenge.Email);
        Assert.True(challenge.ExpiresAtUtc > DateTime.UtcNow);
        // A wrong code is refused with 401, but the challenge survives the refusal, because the
        // correct code is then accepted with the same challenge ID.
        var wrong = await Assert.ThrowsAsync<EViewApiException>(() => LinuxLoginSessionService.CompleteMfaSessionAsync(challenge.ChallengeId, "000000", default));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        // The current TOTP code comes from a fixed Base32 secret. It passes only if that secret
        // matches the one the stub holds for this account.
        string code = new Totp(Base32Encoding.ToBytes("JBSWY3DPEHPK3PXP")).ComputeTotp();
        LinuxLoginSessionInfo session = await LinuxLoginSessionService.CompleteMfaSessionAsync(challenge.ChallengeId, code, default);
        Assert.Equal("bob@example.com", session.Email);
        // Completing the challenge also sets the static CurrentEmail, so later callers see this
        // account until another sign-in replaces it.
        Assert.Equal("bob@example.com", LinuxLoginSessionService.CurrentEmail);
        // Completing the same challenge again, even with a valid code, is refused with 403, so a
        // completed challenge cannot be reused.
        var used = await Assert.ThrowsAsync<EViewApiException>(() => LinuxLoginSessionService.CompleteMfaSessionAsync(challenge.ChallengeId, code, default));
        Assert.Equal(HttpStatusCode.Forbidden, used.StatusCode);
    }

    [Fact]
    public async Task TwoFactorSetupNeedsAConfirmedCodeThenGuardsSignIn()
    {
        // The account is registered straight into the stub state, keyed by its email, with
        // SuggestMfa set and one group named All.
        var account = new eViewStub.StubAccount { Email = "carol@example.com", Password = "carol-pass", SuggestMfa = true };
        account.Groups.Add(new EViewApiGroupDto { Id = 1, Name = "All" });
        Stub.Host.State.Accounts[account.Email] = account;
        // Before two-factor is set up, a password sign-in returns a session and only flags that
        // setup is suggested.
        Assert.True((await LinuxLoginSessionService.CreatePasswordSessionAsync(account.Email, account.Password, default)).MfaSetupSuggested);
        // The authenticated client is built after the sign-in, because it takes the session just
        // created.
        using var client = LinuxLoginSessionService.CreateAuthenticatedApi();
        EViewApiMfaSetupResponse setup = await client.BeginMfaSetupAsync();
        Assert.StartsWith("otpauth://totp/", setup.OtpAuthUri);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<EViewApiException>(() => client.ConfirmMfaSetupAsync("000000"))).StatusCode);
        // The secret returned by BeginMfaSetupAsync is Base32. A current code computed from it
        // confirms the setup after the wrong code has been refused.
        await client.ConfirmMfaSetupAsync(new Totp(Base32Encoding.ToBytes(setup.Secret)).ComputeTotp());
        // Once setup is confirmed, the same password sign-in throws a challenge instead of
        // returning a session.
        await Assert.ThrowsAsync<LinuxMfaChallengeRequiredException>(() => LinuxLoginSessionService.CreatePasswordSessionAsync(account.Email, account.Password, default));
    }

    [AvaloniaFact]
    public async Task LoginWindowShowsItsRefusals()
    {
        _ = Stub.Host;
        var window = new LinuxLoginWindow();
        window.Show();
        var boxes = window.GetLogicalDescendants().OfType<TextBox>().ToList();
        // The error line is found by its red foreground #B82727 rather than by name. Single also
        // fails if more than one text block uses that colour.
        TextBlock Error() => window.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Foreground is ISolidColorBrush { Color: var c } && c == Color.Parse("#B82727"));

        // boxes[0] is the email field and boxes[1] the password field, in logical-tree order.
        boxes[0].Text = "not an email";
        Ui.Click(window, "Sign in");
        // The email format is checked locally, so the message is already set and no wait is
        // needed.
        Assert.Equal("Enter a valid email address.", Error().Text);

        boxes[0].Text = "ann@example.com";
        boxes[1].Text = "wrong password";
        Ui.Click(window, "Sign in");
        // The credential check needs a server round trip, so the test polls until the refusal text
        // appears.
        await Ui.UntilAsync(() => Error().Text == "Email or password is incorrect.", "the refusal");
        Assert.True(Error().IsVisible);
        window.Close();
    }

    /// <summary>
    /// True when any text block in the window's logical tree shows exactly this text.
    /// </summary>
    private static bool Shows(Window window, string text) => window.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text);

    /// <summary>
    /// Opens the main window, presses Refresh and waits for the summary ending in " in all.", which
    /// marks the list as loaded. It then returns the list box items as LinuxPeerInfo rows in
    /// display order.
    /// </summary>
    private static async Task<(MainWindow Window, List<LinuxPeerInfo> Rows)> OpenComputerListAsync()
    {
        var window = new MainWindow();
        window.Show();
        Ui.Click(window, "Refresh");
        await Ui.UntilAsync(() => window.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.EndsWith(" in all.") == true), "the computer list");
        return (window, window.GetLogicalDescendants().OfType<ListBox>().Single().Items.Cast<LinuxPeerInfo>().ToList());
    }

    [AvaloniaFact]
    public async Task ComputerListMergesSavedAndOnlineComputersWithFavouritesFirst()
    {
        await Stub.SignInAsync();
        using (var client = LinuxLoginSessionService.CreateAuthenticatedApi())
            await client.UpsertPeerAsync(new EViewApiPeerUpsertRequest { MachineId = "0a0a0a0a-0000-4000-8000-00000000000a", OwnName = "Aardvark box", GroupId = 1 });
        // Starts from reset local settings, so no favourite left from an earlier test reorders the
        // rows.
        Stub.Config();
        var (window, rows) = await OpenComputerListAsync();
        // The online device keeps its own group and shows Online, while the saved-only device
        // falls into All and shows Offline. Both sources end up in one merged list.
        LinuxPeerInfo office = Assert.Single(rows, r => r.DeviceId == "7c1f4e2a-93b5-4d8e-a0f1-2b6c9d3e5a71");
        Assert.Equal(("Office PC", "Office", "Online"), (office.DisplayName, office.LocalGroup, office.StatusText));
        LinuxPeerInfo old = Assert.Single(rows, r => r.DeviceId == "e4b7a9c3-1d2f-4a6b-8c5e-7f9a0b1c2d3e");
        Assert.Equal(("Old server", "All", "Offline"), (old.DisplayName, old.LocalGroup, old.StatusText));
        // With no favourite set, the newly saved computer heads the All group.
        Assert.Equal("Aardvark box", rows.First(r => r.LocalGroup == "All").DisplayName);

        // UpdateLayout creates the item containers. Without it, ContainerFromItem can return null.
        window.UpdateLayout();
        // The first button inside the Old server row is taken as its favourite star. Raising
        // Button.ClickEvent directly stands in for a pointer click.
        var star = window.GetLogicalDescendants().OfType<ListBox>().Single().ContainerFromItem(old)!.GetVisualDescendants().OfType<Button>().First();
        star.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        window.Close();
        // The favourite is written to the saved configuration by device ID, so it outlives the
        // window.
        Assert.Contains(old.DeviceId, AppConfig.Load().Favorites);
        var (reloaded, again) = await OpenComputerListAsync();
        LinuxPeerInfo first = again.First(r => r.LocalGroup == "All");
        // After reopening, the favourite moves ahead of the computer that sorted first before.
        Assert.Equal(("Old server", true), (first.DisplayName, first.IsFavorite));
        reloaded.Close();
        // Resets settings so the favourite does not reach later tests.
        Stub.Config();
    }

    [AvaloniaFact]
    public async Task AddedComputerLandsInTheAccountInANewGroup()
    {
        await Stub.SignInAsync();
        // ShowDialog needs a shown owner window. Its task completes with the dialog's result when
        // the dialog closes.
        var owner = new Window();
        owner.Show();
        var window = new LinuxPeerAddWindow();
        Task<bool> saved = window.ShowDialog<bool>(owner);
        // Groups load from the account asynchronously. A status starting with "Loaded " marks them
        // ready before any field is filled.
        await Ui.UntilAsync(() => window.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith("Loaded ") == true), "the groups");
        var boxes = window.GetLogicalDescendants().OfType<TextBox>().ToList(); // name, description, machine id, new group, password
        boxes[0].Text = "Garage box";
        Ui.Click(window, "Save");
        // Validation without a machine ID fails locally, and the dialog stays open.
        Assert.True(Shows(window, "Machine ID is required."));

        boxes[2].Text = "3f2e1d0c-aaaa-4bbb-8ccc-000000000042";
        // Filling the new-group field makes the save create a group named Garage and place the
        // computer in it.
        boxes[3].Text = "Garage";
        Ui.Click(window, "Save");
        await Ui.UntilAsync(() => saved.IsCompleted, "the window to close");
        Assert.True(await saved);
        using var client = LinuxLoginSessionService.CreateAuthenticatedApi();
        var bootstrap = await client.GetBootstrapAsync();
        // A true dialog result alone does not prove the save reached the server, so the bootstrap
        // is read back.
        Assert.Contains(bootstrap.Peers, p => p.MachineId == "3f2e1d0c-aaaa-4bbb-8ccc-000000000042" && p.OwnName == "Garage box" && p.GroupName == "Garage");
        owner.Close();
    }

    [AvaloniaFact]
    public async Task EditedComputerKeepsItsPlaceWithTheNewNameAndGroup()
    {
        await Stub.SignInAsync();
        using var client = LinuxLoginSessionService.CreateAuthenticatedApi();
        // The computer is saved first, so the edit window gets a server ID to update.
        var before = await client.UpsertPeerAsync(new EViewApiPeerUpsertRequest { MachineId = "9d8c7b6a-0000-4000-8000-000000000007", OwnName = "Shed box", GroupId = 1 });
        var owner = new Window();
        owner.Show();
        // The row is built by hand as an offline peer. SavedPeerId points the edit at the existing
        // server entry.
        var window = new LinuxPeerEditWindow(new LinuxPeerInfo { Role = "offline", DeviceId = before.MachineId, Alias = "Shed box", LocalGroup = "All", SavedPeerId = before.Id });
        Task<bool> saved = window.ShowDialog<bool>(owner);
        // "Ready." marks the groups as loaded in this window.
        await Ui.UntilAsync(() => Shows(window, "Ready."), "the groups");
        var boxes = window.GetLogicalDescendants().OfType<TextBox>().ToList(); // name, new group, password
        boxes[0].Text = "Workshop";
        boxes[1].Text = "Outbuildings";
        Ui.Click(window, "Save");
        await Ui.UntilAsync(() => saved.IsCompleted, "the window to close");
        Assert.True(await saved);
        var after = Assert.Single((await client.GetBootstrapAsync()).Peers, p => p.MachineId == before.MachineId);
        // The unchanged server ID shows that the entry was updated in place, with the new name and
        // the newly created group.
        Assert.Equal((before.Id, "Workshop", "Outbuildings"), (after.Id, after.OwnName, after.GroupName));
        owner.Close();
    }

    [AvaloniaFact]
    public async Task SharedQrCodeCarriesThisMachinesIdPasswordAndName()
    {
        _ = Stub.Host;
        Stub.Config();
        // The password is fetched first, so the test knows what the main window must display.
        string password = await LinuxMachineAccessService.GetPasswordAsync();
        var main = new MainWindow();
        main.Show();
        await Ui.UntilAsync(() => Shows(main, password), "the access password");
        Ui.Click(main, "Share QR");
        // The QR window opens as an owned window of the main window, so a count of one is the
        // readiness signal.
        await Ui.UntilAsync(() => main.OwnedWindows.Count == 1, "the QR window");
        var png = new MemoryStream();
        ((Bitmap)main.OwnedWindows[0].GetLogicalDescendants().OfType<Image>().Single().Source!).Save(png);
        png.Position = 0;
        AccessQrPayload payload = DesktopQrCodec.Decode(png);
        // The payload must hold this machine's ID, its current access password and the local
        // display name.
        Assert.Equal((LinuxIdentity.GetMachineId(), password, DesktopQrCodec.LocalName), (payload.MachineId, payload.Password, payload.DisplayName));
        main.OwnedWindows[0].Close();
        main.Close();
    }

    [Fact]
    public void InterfaceScaleComesFromTheSettingsUnlessTheVariableIsSet()
    {
        const string variable = "AVALONIA_SCREEN_SCALE_FACTORS";
        AppConfig config = Stub.Config();
        // A 150 percent scale is saved to settings before Configure reads it.
        config.InterfaceScalePercent = 150;
        config.Save();
        try
        {
            Environment.SetEnvironmentVariable(variable, null);
            LinuxInterfaceScale.Configure();
            // With the variable unset, Configure writes one name=1.5 pair per screen, separated by
            // semicolons: 150 percent becomes a factor of 1.5.
            Assert.Matches("^[A-Za-z0-9_.-]+=1.5(;[A-Za-z0-9_.-]+=1.5)*$", Environment.GetEnvironmentVariable(variable));
            Environment.SetEnvironmentVariable(variable, "DP-1=2");
            LinuxInterfaceScale.Configure();
            // A value that is already set takes precedence, and Configure leaves it unchanged.
            Assert.Equal("DP-1=2", Environment.GetEnvironmentVariable(variable));
        }
        finally
        {
            // Clears the variable and resets settings, so later tests are not run at a forced
            // scale.
            Environment.SetEnvironmentVariable(variable, null);
            Stub.Config();
        }
    }

    [Fact]
    public async Task GoogleAndMicrosoftSignInThroughTheBrowserRedirect()
    {
        _ = Stub.Host;
        Stub.Config();
        // BROWSER is set to a curl command, so opening the sign-in URL follows its redirects
        // headlessly and completes the browser step.
        Environment.SetEnvironmentVariable("BROWSER", "curl -s -L -o /dev/null");
        var statuses = new List<string>();
        // Progress messages arrive through the callback, and one of them must mention the browser.
        var google = await LinuxGoogleOAuth.SignInAsync(statuses.Add, default);
        Assert.Equal("ann@example.com", google.Email);
        Assert.Equal("ann@example.com", (await LinuxLoginSessionService.CreateGoogleSessionAsync(google.IdToken, default)).Email);
        Assert.Contains(statuses, s => s.Contains("browser"));

        string microsoftToken = await LinuxMicrosoftOAuth.SignInAsync(_ => { }, default);
        // The Microsoft token is valid, but the account behind it still requires a two-factor
        // challenge.
        await Assert.ThrowsAsync<LinuxMfaChallengeRequiredException>(() => LinuxLoginSessionService.CreateMicrosoftSessionAsync(microsoftToken, default));
        // Replacing the last two characters changes the token, and the server refuses it with 401.
        var forged = await Assert.ThrowsAsync<EViewApiException>(() => LinuxLoginSessionService.CreateMicrosoftSessionAsync(microsoftToken[..^2] + "xx", default));
        Assert.Equal(HttpStatusCode.Unauthorized, forged.StatusCode);

        AppConfig broken = Stub.Config();
        // Pointing the Microsoft token URL at the Google endpoint makes the code exchange fail.
        // The failure must carry the server's invalid_grant in DiagnosticDetails.
        broken.MicrosoftTokenUrl = Stub.Host.ApiUrl + "/oauth/google/token";
        broken.Save();
        var failure = await Assert.ThrowsAsync<LinuxMicrosoftOAuthException>(() => LinuxMicrosoftOAuth.SignInAsync(_ => { }, default));
        Assert.Contains("invalid_grant", failure.DiagnosticDetails);
        Stub.Config();
    }

    [Fact]
    public async Task ThisComputersPasswordPreferenceAndCustomId()
    {
        _ = Stub.Host;
        // The default access password is four characters long.
        Assert.Equal(4, (await LinuxMachineAccessService.GetPasswordAsync()).Length);
        Assert.Equal("pass-1234", await LinuxMachineAccessService.SetPasswordAsync("pass-1234"));
        Assert.Equal("pass-1234", await LinuxMachineAccessService.GetPasswordAsync());
        // A two-character password is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => LinuxMachineAccessService.SetPasswordAsync("ab"));
        // A generated password is ten lowercase letters or digits.
        Assert.Matches("^[0-9a-z]{10}$", LinuxMachineAccessService.GeneratePassword());

        Assert.True(await LinuxMachineAccessService.SetAllowWithoutPasswordAsync(true));
        Assert.True(await LinuxMachineAccessService.GetAllowWithoutPasswordAsync());

        // The custom ID is trimmed before it is saved and returned.
        Assert.Equal("mybox42", await LinuxMachineAccessService.SetAliasAsync("  mybox42 "));
        Assert.Equal("mybox42", await LinuxMachineAccessService.GetAliasAsync());
        // Uppercase letters are refused.
        await Assert.ThrowsAsync<ArgumentException>(() => LinuxMachineAccessService.SetAliasAsync("MyBox"));
        // Another machine is given this alias straight in the stub state, so the server reports it
        // as taken. That surfaces as an InvalidOperationException with a readable message.
        Stub.Host.State.Machines["7c1f4e2a-93b5-4d8e-a0f1-2b6c9d3e5a71"].Alias = "takenid";
        var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => LinuxMachineAccessService.SetAliasAsync("takenid"));
        Assert.Equal("This custom ID is already in use.", taken.Message);
    }

    [Fact]
    public async Task ClaimRaceIsRetriedUntilTheOtherClaimEnds()
    {
        _ = Stub.Host;
        string id = LinuxIdentity.GetMachineId();
        // Opens a claim on this machine's ID in the stub, as if another claim were under way.
        Assert.True(Stub.Host.State.TryBeginClaim(id));
        // The claim ends after 400 ms in the background. SetPasswordAsync must keep retrying
        // across that time and then succeed.
        _ = Task.Delay(400).ContinueWith(_ => Stub.Host.State.EndClaim(id));
        Assert.Equal("race-pass", await LinuxMachineAccessService.SetPasswordAsync("race-pass"));

        Assert.True(Stub.Host.State.TryBeginClaim(id));
        try
        {
            // This time the claim is never ended during the call, so the retries stop and the
            // error names machine_claim_race.
            var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => LinuxMachineAccessService.GetPasswordAsync());
            Assert.Contains("machine_claim_race", failed.Message);
        }
        finally
        {
            // The claim is always ended, so later tests are not blocked.
            Stub.Host.State.EndClaim(id);
        }
    }

    [AvaloniaFact]
    public async Task FriendlyIdIsAssignedShownAndSwitchable()
    {
        _ = Stub.Host;
        string id = LinuxIdentity.GetMachineId();
        // The machine ID is a lowercase, hyphenated GUID.
        Assert.Matches("^[0-9a-f]{8}-([0-9a-f]{4}-){3}[0-9a-f]{12}$", id);
        // Fetches and stores this machine's friendly ID from the server, which GetDisplayId then
        // returns.
        await LinuxFriendlyMachineIdService.EnsureAssignedAsync(default);
        string friendly = LinuxFriendlyMachineIdService.GetDisplayId(id);
        Assert.Equal(Stub.Host.State.Machines[id].FriendlyId, friendly);
        Assert.True(LinuxFriendlyMachineIdService.CanChange);
        // The first switch shows the full ID. The second switches back, and an ID with no friendly
        // form is shown as given.
        LinuxFriendlyMachineIdService.ChangeDisplayMode();
        Assert.Equal(id, LinuxFriendlyMachineIdService.GetDisplayId(id));
        LinuxFriendlyMachineIdService.ChangeDisplayMode();
        Assert.Equal("other-id", LinuxFriendlyMachineIdService.GetDisplayId("other-id"));

        await Stub.SignInAsync();
        using var client = LinuxLoginSessionService.CreateAuthenticatedApi();
        // Lookup ignores case: the uppercased friendly ID resolves to the full machine ID.
        Assert.Equal(id, await LinuxFriendlyMachineIdService.ResolveForContactsAsync(client, friendly.ToUpperInvariant(), default));
        // A value shaped like ab12-cd34 comes back trimmed and lowercased, while an unmatched
        // value like nosuch9 is refused.
        Assert.Equal("ab12-cd34", await LinuxFriendlyMachineIdService.ResolveForContactsAsync(client, " AB12-CD34 ", default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => LinuxFriendlyMachineIdService.ResolveForContactsAsync(client, "nosuch9", default));
    }

    [Fact]
    public async Task ScannedQrCodeIsSavedToTheAccount()
    {
        await Stub.SignInAsync();
        // The image made by CreatePng is decoded again, so the save below uses a payload that has
        // made a full round trip.
        byte[] png = DesktopQrCodec.CreatePng("5a8d2c6e-4f1b-4e9a-b7c3-9d0e1f2a3b4c", "7777", "Kids laptop");
        AccessQrPayload payload = DesktopQrCodec.Decode(new MemoryStream(png));
        using var client = LinuxLoginSessionService.CreateAuthenticatedApi();
        // The callback returns true here, and the save returns the display name and the ID of the
        // group used.
        var (name, groupId) = await DesktopQrAccount.SaveAsync(client, payload, () => true);
        Assert.Equal("Kids laptop", name);
        var bootstrap = await client.GetBootstrapAsync();
        // The computer lands in a group named Auto with the password from the code.
        Assert.Contains(bootstrap.Peers, p => p.MachineId == payload.MachineId && p.GroupName == "Auto" && p.AccessPassword == "7777" && p.GroupId == groupId);
        // When the callback returns false, the save is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => DesktopQrAccount.SaveAsync(client, payload, () => false));

        using var generator = new QRCoder.QRCodeGenerator();
        // A valid QR code whose content is not this client's payload is refused with a specific
        // message.
        byte[] foreign = new QRCoder.PngByteQRCode(generator.CreateQrCode("https://example.com/", QRCoder.QRCodeGenerator.ECCLevel.M)).GetGraphic(10);
        Assert.Equal("Invalid MyDeskViewer QR code.", Assert.Throws<InvalidDataException>(() => DesktopQrCodec.Decode(new MemoryStream(foreign))).Message);
        // A buffer of bytes that is not an image is also refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => DesktopQrCodec.Decode(new MemoryStream(new byte[100])));
    }

    [AvaloniaFact]
    public void LanguageChoiceTranslatesCaptionsAndDirection()
    {
        var caption = new TextBlock { Text = "Scan QR" };
        var window = new Window { Content = new StackPanel { Children = { caption } } };
        // TrackTree registers the window, so its captions change whenever a language is selected.
        LinuxLocalization.TrackTree(window);
        try
        {
            // A full locale string such as de_DE.UTF-8 is reduced to the preference "de".
            Assert.True(LinuxLocalization.Select("de_DE.UTF-8", out _));
            Assert.Equal("de", LinuxLocalization.SelectedPreference);
            Assert.Equal("QR scannen", caption.Text);
            Assert.True(LinuxLocalization.Select("ar", out _));
            // Arabic switches tracked controls to right-to-left flow.
            Assert.Equal(FlowDirection.RightToLeft, caption.FlowDirection);
            // "C" selects the automatic preference instead of a language.
            Assert.True(LinuxLocalization.Select("C", out _));
            Assert.Equal(LinuxLocalization.Automatic, LinuxLocalization.SelectedPreference);
        }
        finally
        {
            LinuxLocalization.Select("en", out _);
        }
        // After English is restored, the caption returns to its English text.
        Assert.Equal("Scan QR", caption.Text);
        // Text with no translation is returned unchanged.
        Assert.Equal("Unknown text", LinuxLocalization.Translate("Unknown text"));
    }

    [Fact]
    public async Task DebugModeWritesARedactedStabilityLogUntilItsMarkerIsRemoved()
    {
        // RefreshFromMarker is handed over so diagnostics follow the debug marker file.
        StabilityDiagnostics.Initialize(LinuxDebugMode.RefreshFromMarker);
        LinuxDebugMode.SetEnabled(true);
        try
        {
            // The message holds secrets in several forms: a password pair, a word after AUTH and a
            // token in a URL query.
            StabilityDiagnostics.Write("Test", "login password=hunter2 AUTH abcdef0123 deviceId=x url=https://h/?token=secret1&a=1");
            await Stub.SignInAsync();
            // A control probe against an online peer runs with debug on, so its server exchange is
            // logged.
            Assert.True((await LinuxClientControlProbe.TestAsync(Stub.Config(), RemoteSessionTests.OnlinePeer("home-laptop"), (_, _) => Task.FromResult(""))).Success);
            string log = File.ReadAllText(StabilityDiagnostics.LogPath);
            Assert.Contains("password=[REDACTED]", log);
            Assert.Contains("SERVER: SESSION", log);
            Assert.DoesNotContain("secret1", log);
            Assert.DoesNotContain("hunter2", log);
            Assert.DoesNotContain("abcdef0123", log);
            Assert.DoesNotMatch("[0-9a-fA-F]{32}", log); // the session token and key of P2P_KEY
        }
        finally
        {
            // Removing the marker turns debug mode off, and the write below checks that.
            File.Delete(LinuxDebugMode.MarkerPath);
        }
        long length = new FileInfo(StabilityDiagnostics.LogPath).Length;
        StabilityDiagnostics.Write("Test", "not written while off");
        // The log length stays the same, so nothing was written once the marker was gone.
        Assert.Equal(length, new FileInfo(StabilityDiagnostics.LogPath).Length);
    }
}
