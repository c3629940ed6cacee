/*
 * Builds the main desktop window entirely in code. The left column holds this computer's identity,
 * access password, custom ID, QR actions, the account, guest connection and settings; the right
 * column holds the computer list. The constructor wires handlers and lays out controls, fills the
 * settings and account state, and defers machine data to LoadThisComputerAsync when the window
 * opens. Most actions go through RunAsync, which writes errors to a status line and stays silent
 * once lifetimeCts is cancelled on close. The list merges computers reported online by the control
 * server with those saved in the account bootstrap, then sorts and groups them. The
 * loadingSettings flag stops change handlers from saving values the code itself assigns.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerL;

/// <summary>
/// The main window: this computer (id, access password, custom id, QR), the account, the computer
/// list with its actions, guest connections and the program's settings.
/// </summary>
internal sealed class MainWindow : Window
{
    /// <summary>
    /// Loaded once in the constructor and shared with remote windows and the connection probe; the
    /// scale and favourites handlers change it and call Save.
    /// </summary>
    private readonly AppConfig config;
    /// <summary>
    /// Its token goes to every service call started here; Closed cancels it so pending work stops,
    /// and RunAsync then suppresses the resulting cancellation.
    /// </summary>
    private readonly CancellationTokenSource lifetimeCts = new();
    /// <summary>
    /// Bound as the list's ItemsSource; ShowPeers clears and refills it in display order.
    /// </summary>
    private readonly ObservableCollection<LinuxPeerInfo> peers = new();
    private readonly ListBox peerList = new();
    private readonly TextBlock idText = new() { FontSize = 22, FontWeight = FontWeight.SemiBold };
    private readonly Button switchIdButton = new() { Content = "Switch ID" };
    private readonly TextBlock passwordText = new() { FontSize = 18, FontFamily = new FontFamily("monospace") };
    private readonly CheckBox allowCheck = new() { Content = "Allow connections without password" };
    private readonly TextBox aliasBox = new() { Watermark = "Custom ID", Width = 170 };
    private readonly TextBlock thisStatus = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brush("#667085") };
    private readonly TextBlock accountText = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button signInButton = new() { Content = "Sign in" };
    private readonly Button mfaButton = new() { Content = "Enable 2FA" };
    private readonly TextBox guestIdBox = new() { Watermark = "Machine ID" };
    private readonly TextBox guestPasswordBox = new() { Watermark = "Access password", PasswordChar = '●' };
    private readonly ComboBox languageBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly CheckBox debugCheck = new() { Content = "Debug mode" };
    private readonly ComboBox scaleBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock listStatus = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brush("#667085") };
    /// <summary>
    /// True only while code assigns control values, so the IsCheckedChanged and SelectionChanged
    /// handlers skip saving them back.
    /// </summary>
    private bool loadingSettings;

    public MainWindow()
    {
        config = AppConfig.Load();
        Title = "MyDeskViewer";
        Width = 1120;
        Height = 780;
        MinWidth = 900;
        MinHeight = 600;
        Background = Brush("#F1F4F6");

        // The handler only switches the display mode; the text is redrawn by ShowMachineId, which
        // is subscribed to LinuxFriendlyMachineIdService.Changed.
        switchIdButton.Click += (_, _) => LinuxFriendlyMachineIdService.ChangeDisplayMode();
        var setPassword = new Button { Content = "Set password" };
        setPassword.Click += SetPassword_Click;
        var generatePassword = new Button { Content = "Generate" };
        // The generated password is sent to the service, and the label shows the value the service
        // returns.
        generatePassword.Click += async (_, _) => await RunAsync(thisStatus, async () =>
            passwordText.Text = await LinuxMachineAccessService.SetPasswordAsync(LinuxMachineAccessService.GeneratePassword(), lifetimeCts.Token), "New password set.");
        // Writes back the value the service reports, so the box shows the stored setting rather
        // than the click.
        allowCheck.IsCheckedChanged += async (_, _) =>
        {
            if (!loadingSettings)
                await RunAsync(thisStatus, async () => allowCheck.IsChecked = await LinuxMachineAccessService.SetAllowWithoutPasswordAsync(allowCheck.IsChecked == true, lifetimeCts.Token), "Preference saved.");
        };
        var saveAlias = new Button { Content = "Save ID" };
        // A null text box is sent as an empty string; the box then shows the alias the service
        // returns.
        saveAlias.Click += async (_, _) => await RunAsync(thisStatus, async () => aliasBox.Text = await LinuxMachineAccessService.SetAliasAsync(aliasBox.Text ?? "", lifetimeCts.Token), "Custom ID saved.");
        var shareQr = new Button { Content = "Share QR" };
        // An empty success text leaves thisStatus unchanged after the dialog closes.
        shareQr.Click += async (_, _) => await RunAsync(thisStatus, () => AvaloniaQrDialog.ShowAsync(this, LinuxIdentity.GetMachineId(), passwordText.Text ?? "", LinuxLocalization.Translate), "");
        var scanQr = new Button { Content = "Scan QR" };
        scanQr.Click += ScanQr_Click;

        signInButton.Click += SignIn_Click;
        mfaButton.Click += async (_, _) => await RunAsync(listStatus, async () =>
        {
            // A false result becomes an exception so RunAsync shows its message in listStatus
            // instead of the success text.
            if (!await LinuxMfaSetupWindow.ShowAsync(this, lifetimeCts.Token))
                throw new InvalidOperationException("2FA setup was not completed.");
        }, "Two-factor authentication is on.");
        var guestButton = new Button { Content = "Connect as guest" };
        guestButton.Click += (_, _) =>
        {
            // Guest connection needs no sign-in. The ID must contain non-blank text and is
            // trimmed, while the password only has to be non-empty and is passed as typed.
            if (string.IsNullOrWhiteSpace(guestIdBox.Text) || string.IsNullOrEmpty(guestPasswordBox.Text))
                listStatus.Text = "Enter the machine ID and its access password.";
            else
                new LinuxRemoteWindow(config, guestIdBox.Text.Trim(), guestPasswordBox.Text, lifetimeCts.Token).Show(this);
        };

        languageBox.ItemsSource = LinuxLocalization.LanguageOptions;
        languageBox.SelectionChanged += (_, _) =>
        {
            // Select returns false with an error message, which is shown under this computer's
            // section.
            if (!loadingSettings && languageBox.SelectedItem is LinuxLocalization.LanguageOption option && !LinuxLocalization.Select(option.Code, out string error))
                thisStatus.Text = error;
        };
        debugCheck.IsCheckedChanged += (_, _) =>
        {
            if (loadingSettings)
                return;
            LinuxDebugMode.SetEnabled(debugCheck.IsChecked == true);
            StabilityDiagnostics.Write("Settings", "Debug mode " + (LinuxDebugMode.IsEnabled ? "on" : "off"));
        };
        // 0 stands for the automatic entry and the others become labels such as "125 %". The same
        // list appears in LoadSettings, whose index lookup depends on both lists keeping the same
        // order.
        scaleBox.ItemsSource = new[] { 0, 100, 125, 150, 175, 200 }.Select(x => x == 0 ? "Automatic" : x + " %").ToList();
        scaleBox.SelectionChanged += (_, _) =>
        {
            if (loadingSettings || scaleBox.SelectedItem is not string text)
                return;
            // Parses the label back to a number: "125 %".Split(' ')[0] gives "125".
            config.InterfaceScalePercent = text == "Automatic" ? 0 : int.Parse(text.Split(' ')[0]);
            config.Save();
            thisStatus.Text = "The interface scale applies at the next start.";
        };

        var left = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Heading("This computer"), idText, switchIdButton,
                Label("Access password"), passwordText, Row(setPassword, generatePassword), allowCheck,
                Label("Custom ID"), Row(aliasBox, saveAlias), Row(shareQr, scanQr), thisStatus,
                Heading("Account"), accountText, Row(signInButton, mfaButton),
                Heading("Connect as guest"), guestIdBox, guestPasswordBox, guestButton,
                Heading("Settings"), Label("Language"), languageBox, debugCheck, Label("Interface scale"), scaleBox
            }
        };

        var refresh = new Button { Content = "Refresh" };
        refresh.Click += async (_, _) => await RefreshPeersAsync();
        var add = new Button { Content = "Add" };
        add.Click += async (_, _) =>
        {
            // Refreshes only when the dialog returns true; cancelling leaves the list as it is.
            if (RequireSignIn() && await new LinuxPeerAddWindow().ShowDialog<bool>(this))
                await RefreshPeersAsync();
        };
        var edit = new Button { Content = "Edit" };
        edit.Click += async (_, _) =>
        {
            // Needs sign-in and a selected row; the edit dialog receives the list's own
            // LinuxPeerInfo object.
            if (RequireSignIn() && SelectedPeer() is { } peer && await new LinuxPeerEditWindow(peer).ShowDialog<bool>(this))
                await RefreshPeersAsync();
        };
        var test = new Button { Content = "Test" };
        test.Click += Test_Click;
        var connect = new Button { Content = "Connect" };
        // Shared by the Connect button and a double tap on the list; each call opens a new remote
        // window that is owned by this one.
        void ConnectSelected()
        {
            if (RequireSignIn() && SelectedPeer() is { } peer)
                new LinuxRemoteWindow(config, peer, lifetimeCts.Token).Show(this);
        }
        connect.Click += (_, _) => ConnectSelected();
        peerList.ItemsSource = peers;
        // Each item gets its own control tree from PeerRow, whose bindings read the item's
        // properties.
        peerList.ItemTemplate = new FuncDataTemplate<LinuxPeerInfo>((_, _) => PeerRow());
        peerList.DoubleTapped += (_, _) => ConnectSelected();

        // Three rows: toolbar, the list taking the remaining height, then the status line.
        var right = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 8 };
        right.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { Heading("Computers"), refresh, add, edit, test, connect } });
        Grid.SetRow(peerList, 1);
        right.Children.Add(peerList);
        Grid.SetRow(listStatus, 2);
        right.Children.Add(listStatus);

        // A fixed 340-pixel left column inside a ScrollViewer, so the long settings stack can
        // scroll; the list card takes the rest of the width.
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("340,*"), Margin = new Thickness(16), ColumnSpacing = 16 };
        root.Children.Add(Card(new ScrollViewer { Content = left }));
        var rightCard = Card(right);
        Grid.SetColumn(rightCard, 1);
        root.Children.Add(rightCard);
        Content = root;

        // Handlers are already attached at this point, so LoadSettings relies on loadingSettings
        // to keep its assignments from being saved back.
        LoadSettings();
        UpdateAccount();
        LinuxFriendlyMachineIdService.Changed += ShowMachineId;
        LinuxLoginSessionService.Changed += UpdateAccount;
        LinuxLocalization.TrackTree(this);
        Opened += async (_, _) => await LoadThisComputerAsync();
        // Unsubscribes from the static service events so they stop calling into a closed window,
        // then cancels any work still pending.
        Closed += (_, _) =>
        {
            LinuxFriendlyMachineIdService.Changed -= ShowMachineId;
            LinuxLoginSessionService.Changed -= UpdateAccount;
            lifetimeCts.Cancel();
        };
    }

    private void LoadSettings()
    {
        // Set before the assignments below, since each one would otherwise raise its handler and
        // save or apply the value again.
        loadingSettings = true;
        // If no option matches the stored preference, FirstOrDefault gives null and nothing is
        // selected.
        languageBox.SelectedItem = LinuxLocalization.LanguageOptions.FirstOrDefault(x => x.Code == LinuxLocalization.SelectedPreference);
        debugCheck.IsChecked = LinuxDebugMode.IsEnabled;
        // IndexOf returns -1 for a stored value outside the list, which Math.Max turns into index
        // 0 (Automatic); for example 110 maps to -1, then 0.
        scaleBox.SelectedIndex = Math.Max(0, new[] { 0, 100, 125, 150, 175, 200 }.ToList().IndexOf(config.InterfaceScalePercent));
        loadingSettings = false;
    }

    private void ShowMachineId()
    {
        string id = LinuxIdentity.GetMachineId();
        // An empty machine ID shows a placeholder instead of calling GetDisplayId.
        idText.Text = id.Length == 0 ? "No machine ID" : LinuxFriendlyMachineIdService.GetDisplayId(id);
        // The switch button is hidden whenever the service reports the ID cannot be changed.
        switchIdButton.IsVisible = LinuxFriendlyMachineIdService.CanChange;
    }

    private async Task LoadThisComputerAsync()
    {
        ShowMachineId();
        // Started without awaiting, so the loading below doesn't wait for it and its failures
        // aren't reported in thisStatus.
        _ = LinuxFriendlyMachineIdService.EnsureAssignedAsync(lifetimeCts.Token);
        await RunAsync(thisStatus, async () =>
        {
            passwordText.Text = await LinuxMachineAccessService.GetPasswordAsync(lifetimeCts.Token);
            bool allow = await LinuxMachineAccessService.GetAllowWithoutPasswordAsync(lifetimeCts.Token);
            // Guards only the allowCheck assignment so the loaded preference isn't written
            // straight back to the service.
            loadingSettings = true;
            allowCheck.IsChecked = allow;
            loadingSettings = false;
            aliasBox.Text = await LinuxMachineAccessService.GetAliasAsync(lifetimeCts.Token);
        }, "");
    }

    private void UpdateAccount()
    {
        accountText.Text = LinuxLoginSessionService.IsSignedIn ? "Signed in as " + LinuxLoginSessionService.CurrentEmail : "Not signed in.";
        signInButton.Content = LinuxLoginSessionService.IsSignedIn ? "Sign out" : "Sign in";
        mfaButton.IsEnabled = LinuxLoginSessionService.IsSignedIn;
    }

    private async void SignIn_Click(object? sender, RoutedEventArgs e)
    {
        // The same button signs in or out. Signing out clears the list locally without contacting
        // the control server.
        if (LinuxLoginSessionService.IsSignedIn)
        {
            LinuxLoginSessionService.SignOut();
            peers.Clear();
            listStatus.Text = "Signed out.";
            return;
        }
        // A non-null session from the login dialog means sign-in succeeded, so the list is loaded.
        if (await new LinuxLoginWindow().ShowDialog<LinuxLoginSessionInfo?>(this) != null)
            await RefreshPeersAsync();
    }

    private async void SetPassword_Click(object? sender, RoutedEventArgs e)
    {
        // A null result (dialog cancelled) skips saving.
        if (await new MachinePasswordWindow().ShowDialog<string?>(this) is { } password)
            await RunAsync(thisStatus, async () => passwordText.Text = await LinuxMachineAccessService.SetPasswordAsync(password, lifetimeCts.Token), "Password set.");
    }

    private async void ScanQr_Click(object? sender, RoutedEventArgs e)
    {
        if (!RequireSignIn())
            return;
        await RunAsync(thisStatus, async () =>
        {
            // A cancelled picker returns no payload and ends the action quietly.
            if (await AvaloniaQrDialog.PickAsync(this, LinuxLocalization.Translate) is not { } payload)
                return;
            // The signed-in account is captured so the callback lets SaveAsync check that the same
            // account is still signed in while it saves.
            string account = LinuxLoginSessionService.CurrentEmail;
            using var client = LinuxLoginSessionService.CreateAuthenticatedApi();
            var (name, _) = await DesktopQrAccount.SaveAsync(client, payload, () => LinuxLoginSessionService.CurrentEmail == account, lifetimeCts.Token);
            thisStatus.Text = "Saved " + name + " to your computers.";
            await RefreshPeersAsync();
        }, null);
    }

    private async void Test_Click(object? sender, RoutedEventArgs e)
    {
        if (!RequireSignIn() || SelectedPeer() is not { } peer)
            return;
        // Set before the probe starts so the user sees progress; RunAsync replaces it with the
        // result or the error.
        listStatus.Text = "Testing " + peer.DisplayName + "...";
        await RunAsync(listStatus, async () =>
        {
            LinuxConnectProbeResult result = await LinuxClientControlProbe.TestAsync(config, peer,
                async (target, ct) => await new LinuxRemoteMachinePasswordWindow(target.DisplayName, target.DeviceId).ShowDialog<string?>(this) ?? "", lifetimeCts.Token);
            listStatus.Text = peer.DisplayName + ": " + (result.Success ? $"{result.Message} (session {result.SessionId})" : result.Message);
        }, null);
    }

    /// <summary>
    /// Writes a hint to listStatus as a side effect when signed out, then returns the sign-in
    /// state.
    /// </summary>
    private bool RequireSignIn()
    {
        if (!LinuxLoginSessionService.IsSignedIn)
            listStatus.Text = "Sign in to your MyDeskViewer account first.";
        return LinuxLoginSessionService.IsSignedIn;
    }

    private LinuxPeerInfo? SelectedPeer()
    {
        // Writes a hint when nothing is selected; callers treat null as "do nothing".
        if (peerList.SelectedItem is not LinuxPeerInfo peer)
            listStatus.Text = "Select a computer first.";
        return peerList.SelectedItem as LinuxPeerInfo;
    }

    /// <summary>
    /// Online computers come from the control server, saved ones from the account; a saved
    /// computer that is online is shown once, with its saved name, group and password.
    /// </summary>
    private async Task RefreshPeersAsync()
    {
        // Returns silently without changing the status when signed out.
        if (!LinuxLoginSessionService.IsSignedIn)
            return;
        listStatus.Text = "Loading computers...";
        await RunAsync(listStatus, async () =>
        {
            EViewApiBootstrapResponse bootstrap;
            // A bootstrap failure aborts the whole refresh through RunAsync, while an online-list
            // failure below only adds a note.
            using (var client = LinuxLoginSessionService.CreateAuthenticatedApi())
                bootstrap = await client.GetBootstrapAsync(lifetimeCts.Token);
            List<LinuxPeerInfo> online;
            string onlineNote = "";
            try
            {
                online = await LoadOnlinePeersAsync(lifetimeCts.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                online = new List<LinuxPeerInfo>();
                onlineNote = " Online list unavailable: " + ex.Message;
                await LinuxLog.WriteAsync(nameof(RefreshPeersAsync), "Online list failed: " + ex.Message, true);
            }

            // Starts from the online rows; saved entries then either enrich a matching online row
            // or add an offline one.
            var rows = new List<LinuxPeerInfo>(online);
            foreach (EViewApiPeerDto saved in bootstrap.Peers)
            {
                // Matches by device ID first. The login fallback applies only to saved entries
                // with no machine ID, so two computers that share a login aren't merged when their
                // IDs differ.
                LinuxPeerInfo? row = online.FirstOrDefault(p => Same(p.DeviceId, saved.MachineId))
                    ?? online.FirstOrDefault(p => saved.MachineId.Length == 0 && Same(p.Login, saved.UserMachine));
                if (row == null)
                    rows.Add(row = new LinuxPeerInfo { Role = "offline", Name = saved.OwnName, DeviceId = saved.MachineId, Login = saved.UserMachine });
                // Saved name, group and password overwrite what the server sent for the same
                // computer.
                row.SavedPeerId = saved.Id;
                row.Alias = saved.OwnName;
                row.LocalGroup = saved.GroupName;
                row.AccessPassword = saved.AccessPassword ?? "";
            }
            foreach (LinuxPeerInfo row in rows)
                row.IsFavorite = config.Favorites.Contains(FavoriteKey(row), StringComparer.OrdinalIgnoreCase);
            ShowPeers(rows);
            // Example: 3 connectable rows out of 7 gives "3 online, 7 in all." plus any
            // online-list note.
            listStatus.Text = $"{rows.Count(r => r.CanConnect)} online, {rows.Count} in all." + onlineNote;
        }, null);
    }

    /// <summary>
    /// Trims both values and compares them ignoring case, but an empty first value never matches;
    /// for example " AB1 " and "ab1" match, while "" and "" don't.
    /// </summary>
    private static bool Same(string a, string b) => a.Length > 0 && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Device ID when present, else the login, so computers without an ID can still be marked as
    /// favourites.
    /// </summary>
    private static string FavoriteKey(LinuxPeerInfo peer) => peer.DeviceId.Length > 0 ? peer.DeviceId : peer.Login;

    /// <summary>
    /// Groups in order (All first), favourites first within a group, then by name; the first row of
    /// each group carries its header.
    /// </summary>
    private void ShowPeers(IEnumerable<LinuxPeerInfo> rows)
    {
        // Mapping "All" to an empty key puts it first. The list is materialised before peers is
        // cleared, so peers can itself be the source.
        var ordered = rows.OrderBy(r => r.LocalGroup == "All" ? "" : r.LocalGroup, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(r => r.IsFavorite).ThenBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        peers.Clear();
        string group = "";
        foreach (LinuxPeerInfo row in ordered)
        {
            // Header flag on the first row of each run: for groups All, Home, Home, the first two
            // rows show headers and the third doesn't.
            row.ShowGroupHeader = row.LocalGroup != group;
            row.GroupHeaderText = row.LocalGroup;
            group = row.LocalGroup;
            // Derived display properties are refreshed before the row is added and bound.
            row.RefreshComputed();
            peers.Add(row);
        }
    }

    private async Task<List<LinuxPeerInfo>> LoadOnlinePeersAsync(CancellationToken ct)
    {
        var credentials = LinuxLoginSessionService.GetControlSessionCredentials();
        // Linked to the window's token with a 15-second limit covering the connect, the commands
        // and waiting for the reply.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        var connection = await SecureTransport.ConnectWithFallbackAsync(config.ServerHost.Trim(), config.ServerPort, timeout.Token);
        using var tcp = connection.Tcp;
        await using var stream = connection.Stream;
        // Both reader and writer leave the stream open because it is disposed by its own using;
        // the writer's encoding emits no byte-order mark ahead of the first command.
        using var reader = new StreamReader(stream, Encoding.UTF8, false, -1, leaveOpen: true);
        await using var writer = new StreamWriter(stream, new UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true };
        // Command sequence: authenticate with the session token and device ID, take the client
        // role, then request the list.
        await writer.WriteLineAsync("AUTH " + credentials.Token + " " + credentials.DeviceId);
        await writer.WriteLineAsync("ROLE client");
        await writer.WriteLineAsync("LIST");
        // Reads replies until PEERS or ERROR; any other line is skipped.
        while (await reader.ReadLineAsync(timeout.Token) is { } line)
        {
            if (line.StartsWith("PEERS ", StringComparison.Ordinal))
            {
                await writer.WriteLineAsync("BYE");
                // Strips the six-character "PEERS " prefix and parses the rest with web JSON
                // defaults (camelCase, case-insensitive names); a JSON null gives an empty list.
                return JsonSerializer.Deserialize<List<LinuxPeerInfo>>(line[6..], new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new();
            }
            if (line.StartsWith("ERROR ", StringComparison.Ordinal))
                throw new InvalidOperationException(line[6..]);
        }
        // Reached when the server closes the stream before sending PEERS or ERROR.
        throw new IOException("The server closed the connection before listing computers.");
    }

    private void ToggleFavorite(LinuxPeerInfo peer)
    {
        peer.IsFavorite = !peer.IsFavorite;
        // Removes every case-insensitive copy of the key before adding it back once, so the
        // favourites list holds no duplicates.
        config.Favorites.RemoveAll(x => string.Equals(x, FavoriteKey(peer), StringComparison.OrdinalIgnoreCase));
        if (peer.IsFavorite)
            config.Favorites.Add(FavoriteKey(peer));
        config.Save();
        // Re-sorts right away because favourites move to the top of their group.
        ShowPeers(peers.ToList());
    }

    private Control PeerRow()
    {
        var star = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), FontSize = 18, Foreground = Brush("#D99000") };
        // The glyph comes from IsFavorite through a converter; the tooltip is bound separately.
        star.Bind(ContentControl.ContentProperty, new Binding(nameof(LinuxPeerInfo.IsFavorite)) { Converter = new FavoriteGlyphConverter() });
        star.Bind(ToolTip.TipProperty, new Binding(nameof(LinuxPeerInfo.FavoriteButtonText)));
        star.Click += (s, _) =>
        {
            // The button's DataContext is the item the template was built for, so the click
            // toggles that row's computer.
            if ((s as Control)?.DataContext is LinuxPeerInfo peer)
                ToggleFavorite(peer);
        };
        var name = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 14 };
        name.Bind(TextBlock.TextProperty, new Binding(nameof(LinuxPeerInfo.DisplayName)));
        var detail = new TextBlock { FontSize = 11, Foreground = Brush("#667085") };
        detail.Bind(TextBlock.TextProperty, new Binding(nameof(LinuxPeerInfo.DetailLine)));
        var status = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        status.Bind(TextBlock.TextProperty, new Binding(nameof(LinuxPeerInfo.StatusText)));
        status.Bind(TextBlock.ForegroundProperty, new Binding(nameof(LinuxPeerInfo.StatusTextBrush)));
        // The status pill's background and text colour come from the item, so each status can have
        // its own colours.
        var pill = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(9, 2), VerticalAlignment = VerticalAlignment.Center, Child = status };
        pill.Bind(Border.BackgroundProperty, new Binding(nameof(LinuxPeerInfo.StatusPillBackgroundBrush)));
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
        grid.Children.Add(star);
        var text = new StackPanel { Children = { name, detail } };
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        Grid.SetColumn(pill, 2);
        grid.Children.Add(pill);
        var row = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6), Child = grid };
        row.Bind(Border.BackgroundProperty, new Binding(nameof(LinuxPeerInfo.RowBackgroundBrush)));
        row.Bind(Border.BorderBrushProperty, new Binding(nameof(LinuxPeerInfo.RowBorderBrush)));
        var header = new TextBlock { FontWeight = FontWeight.SemiBold, Foreground = Brush("#344054"), Margin = new Thickness(2, 8, 0, 2) };
        header.Bind(TextBlock.TextProperty, new Binding(nameof(LinuxPeerInfo.GroupHeaderText)));
        // The header sits above every row but is visible only where ShowPeers set ShowGroupHeader.
        header.Bind(IsVisibleProperty, new Binding(nameof(LinuxPeerInfo.ShowGroupHeader)));
        return new StackPanel { Children = { header, row } };
    }

    /// <summary>
    /// Runs one action of the window and shows its error, or the success text when one is given,
    /// in the status line next to it.
    /// </summary>
    private async Task RunAsync(TextBlock status, Func<Task> action, string? success)
    {
        try
        {
            // The action may write its own status text; a null or empty success keeps that text.
            await action();
            if (!string.IsNullOrEmpty(success))
                status.Text = success;
        }
        catch (OperationCanceledException) when (lifetimeCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // The message is shown and also logged.
            status.Text = ex.Message;
            await LinuxLog.WriteAsync(nameof(MainWindow), ex.Message, true);
        }
    }

    private static TextBlock Heading(string text) => new() { Text = text, FontSize = 17, FontWeight = FontWeight.SemiBold, Foreground = Brush("#111827"), Margin = new Thickness(0, 8, 0, 0), VerticalAlignment = VerticalAlignment.Center };

    private static TextBlock Label(string text) => new() { Text = text, FontSize = 12, Foreground = Brush("#344054") };

    private static StackPanel Row(params Control[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.AddRange(children);
        return row;
    }

    private static Border Card(Control child) => new()
    {
        Padding = new Thickness(16),
        Background = Brushes.White,
        BorderBrush = Brush("#D8E0E6"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Child = child
    };

    /// <summary>
    /// Parses a hex colour string such as "#667085" into a new solid brush each call.
    /// </summary>
    private static SolidColorBrush Brush(string color) => new(Color.Parse(color));
}
