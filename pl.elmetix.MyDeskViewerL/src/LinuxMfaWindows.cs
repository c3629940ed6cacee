/*
 * Two dialogs for two-factor sign-in. The suggestion window closes with true for Enable 2FA and
 * false for Not now. ShowAsync first asks the account API to begin setup, which throws if nobody
 * is signed in, and only then builds the setup window. That window renders the returned otpauth
 * URI as a PNG QR code and shows the secret as selectable text. Confirm sends the typed code and
 * closes with true only if the API accepts it; on any failure the dialog stays open with a
 * message. Both windows pass their finished tree to LinuxLocalization.TrackTree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using pl.elmetix.eViewCore;
using QRCoder;

namespace pl.elmetix.MyDeskViewerL;

/// <summary>
/// Offers 2FA after sign-in. Closes with true for "Enable 2FA" and false otherwise.
/// </summary>
internal sealed class LinuxMfaSuggestionWindow : Window
{
    public LinuxMfaSuggestionWindow()
    {
        Title = "Protect your account";
        Width = 420;
        Height = 220;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var enable = new Button { Content = "Enable 2FA" };
        var later = new Button { Content = "Not now" };
        enable.Click += (_, _) => Close(true);
        later.Click += (_, _) => Close(false);
        Content = new StackPanel
        {
            Margin = new Thickness(22),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Turn on two-factor authentication", FontSize = 18, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = "A code from an authenticator app will be asked for at each sign-in.", TextWrapping = TextWrapping.Wrap },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Children = { enable, later } }
            }
        };
        // Called after Content is set, so every text block already belongs to the tree passed in.
        LinuxLocalization.TrackTree(this);
    }
}

/// <summary>
/// 2FA setup: shows the new secret and its QR code for an authenticator app and enables 2FA once a
/// code from the app is confirmed.
/// </summary>
internal sealed class LinuxMfaSetupWindow : Window
{
    /// <summary>
    /// MaxLength stops typing at six characters, but digits are not enforced; the trimmed text goes
    /// to the API as it is.
    /// </summary>
    private readonly TextBox codeBox = new() { Watermark = "123456", MaxLength = 6 };
    private readonly TextBlock statusText = new() { TextWrapping = TextWrapping.Wrap };

    private LinuxMfaSetupWindow(EViewApiMfaSetupResponse setup, CancellationToken ct)
    {
        Title = "Two-factor authentication setup";
        Width = 420;
        Height = 560;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The QR code uses error correction level M with 6 pixels per module. The PNG stream is
        // read by new Bitmap while Content is built below, before the using scopes end.
        using var generator = new QRCodeGenerator();
        using QRCodeData data = generator.CreateQrCode(setup.OtpAuthUri, QRCodeGenerator.ECCLevel.M);
        using var stream = new MemoryStream(new PngByteQRCode(data).GetGraphic(6));
        var confirm = new Button { Content = "Confirm and enable" };
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => Close(false);
        confirm.Click += async (_, _) =>
        {
            // Disabling the button stops a second confirm request while one is pending; finally
            // re-enables it, also after a failure.
            confirm.IsEnabled = false;
            try
            {
                using var client = LinuxLoginSessionService.CreateAuthenticatedApi();
                // A null text box value is sent as "".
                await client.ConfirmMfaSetupAsync((codeBox.Text ?? "").Trim(), ct);
                Close(true);
            }
            catch (EViewApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // A 401 from the confirm call is shown as a wrong code so the user can try the
                // app's current code; other errors show their own message.
                statusText.Text = "The code is incorrect. Try the current code from the app.";
            }
            catch (Exception ex)
            {
                statusText.Text = ex.Message;
            }
            finally
            {
                confirm.IsEnabled = true;
            }
        };
        Content = new StackPanel
        {
            Margin = new Thickness(22),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "Scan this code with your authenticator app, then enter the 6-digit code it shows.", TextWrapping = TextWrapping.Wrap },
                new Image { Source = new Bitmap(stream), Width = 240, Height = 240 },
                new SelectableTextBlock { Text = setup.Secret, HorizontalAlignment = HorizontalAlignment.Center, FontFamily = new FontFamily("monospace") },
                codeBox,
                statusText,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Children = { confirm, cancel } }
            }
        };
        LinuxLocalization.TrackTree(this);
    }

    public static async Task<bool> ShowAsync(Window owner, CancellationToken ct)
    {
        // The setup client is disposed before the window opens; if BeginMfaSetupAsync throws, no
        // window is shown.
        EViewApiMfaSetupResponse setup;
        using (var client = LinuxLoginSessionService.CreateAuthenticatedApi())
            setup = await client.BeginMfaSetupAsync(ct);
        // ShowDialog returns the value passed to Close; closing through the title bar gives false.
        return await new LinuxMfaSetupWindow(setup, ct).ShowDialog<bool>(owner);
    }
}
