/*
 * An Avalonia window that collects an authenticator or recovery code for a pending two-factor
 * challenge and finishes sign-in through LinuxLoginSessionService.CompleteMfaSessionAsync. It
 * closes with the session result on success, and with null on Cancel or when the supplied token is
 * cancelled, so the caller can tell the outcomes apart by that value. Pressing Enter in the code
 * box and clicking the verify button both run VerifyAsync. The busy flag set by SetBusy stops a
 * second submission from starting while one is in flight. The status line shows the expiry notice,
 * progress and errors.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using pl.elmetix.eViewCore;
using System;
using System.Net;
using System.Threading;

namespace pl.elmetix.MyDeskViewerL;

internal sealed class LinuxMfaLoginWindow : Window
{
    private readonly LinuxMfaChallengeRequiredException challenge;
    private readonly CancellationToken cancellationToken;
    /// <summary>
    /// This flag is true only while a verification request runs, and VerifyAsync checks it first so
    /// Enter and a click cannot send two requests.
    /// </summary>
    private bool busy;
    private readonly TextBox codeBox = new();
    private readonly TextBlock statusText = new();
    private readonly ProgressBar progressBar = new();
    private readonly Button verifyButton = new();
    private readonly Button cancelButton = new();

    public LinuxMfaLoginWindow(
        LinuxMfaChallengeRequiredException challenge,
        CancellationToken cancellationToken)
    {
        this.challenge = challenge;
        this.cancellationToken = cancellationToken;
        Title = "MyDeskViewer - Two-factor authentication";
        Width = 500;
        Height = 430;
        // Setting min and max equal to the size pins the window at 500 by 430, alongside CanResize
        // being false.
        MinWidth = 500;
        MinHeight = 430;
        MaxWidth = 500;
        MaxHeight = 430;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#F1F5F2"));

        var root = new Border
        {
            Width = 420,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.Parse("#D6DED8")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(28, 26)
        };

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = "Two-factor authentication",
            FontSize = 24,
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.Parse("#19211C"))
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Enter the 6-digit code from your authenticator app. You can also use an unused recovery code.",
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.Parse("#5C6760")),
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(challenge.Email) ? "MyDeskViewer account" : challenge.Email,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.Parse("#1E7A48"))
        });

        codeBox.Height = 42;
        codeBox.Watermark = "123456 or recovery code";
        // The 32-character limit leaves room for recovery codes as well as the six-digit code.
        codeBox.MaxLength = 32;
        codeBox.Padding = new Thickness(10, 7);
        codeBox.KeyDown += CodeBox_KeyDown;
        panel.Children.Add(codeBox);

        verifyButton.Content = "Verify and sign in";
        verifyButton.Height = 42;
        verifyButton.Background = new SolidColorBrush(Color.Parse("#1FA64A"));
        verifyButton.Foreground = Brushes.White;
        verifyButton.BorderBrush = new SolidColorBrush(Color.Parse("#1FA64A"));
        verifyButton.FontWeight = FontWeight.SemiBold;
        verifyButton.Click += async (_, _) => await VerifyAsync();
        panel.Children.Add(verifyButton);

        progressBar.Height = 4;
        progressBar.IsIndeterminate = true;
        progressBar.IsVisible = false;
        panel.Children.Add(progressBar);

        // The expiry is compared in UTC and shown in local HH:mm only while it is still in the
        // future. Past that point a warning is shown, but a code can still be submitted.
        statusText.Text = challenge.ExpiresAtUtc > DateTime.UtcNow
            ? $"Challenge expires at {challenge.ExpiresAtUtc.ToLocalTime():HH:mm}."
            : "This authentication challenge may have expired.";
        statusText.FontSize = 12;
        statusText.Foreground = new SolidColorBrush(Color.Parse("#667085"));
        statusText.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(statusText);

        cancelButton.Content = "Cancel";
        cancelButton.Height = 36;
        cancelButton.HorizontalAlignment = HorizontalAlignment.Center;
        cancelButton.MinWidth = 100;
        // Closing with null signals a cancel. The button is disabled while busy, so it cannot
        // close the window mid-request.
        cancelButton.Click += (_, _) => Close(null);
        panel.Children.Add(cancelButton);

        root.Child = panel;
        Content = root;
        LinuxLocalization.TrackTree(this);
        // Focus is set on Opened, after the window is shown, rather than in the constructor.
        Opened += (_, _) => codeBox.Focus();
    }

    /// <summary>
    /// The handler is async void to fit the event signature. Enter is marked handled so the key is
    /// not processed further.
    /// </summary>
    private async void CodeBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        await VerifyAsync();
    }

    private async Task VerifyAsync()
    {
        if (busy)
            return;

        // An empty or whitespace-only entry shows an error and makes no server call.
        var code = (codeBox.Text ?? "").Trim();
        if (code.Length == 0)
        {
            ShowError("Enter an authenticator or recovery code.");
            codeBox.Focus();
            return;
        }

        try
        {
            SetBusy(true, "Verifying code...");
            var result = await LinuxLoginSessionService.CompleteMfaSessionAsync(
                challenge.ChallengeId,
                code,
                cancellationToken);
            statusText.Text = "Two-factor authentication verified.";
            statusText.Foreground = new SolidColorBrush(Color.Parse("#1E7A48"));
            // After Close the window is no longer visible, so the finally below skips SetBusy and
            // leaves the success text in place.
            Close(result);
        }
        catch (EViewApiException ex) when (
            ex.StatusCode == HttpStatusCode.Unauthorized ||
            ex.StatusCode == HttpStatusCode.Forbidden)
        {
            // Both 401 and 403 are treated as a wrong, expired or reused code, and the window
            // stays open for another try.
            ShowError("The code is incorrect, expired, or already used. Try again.");
        }
        catch (EViewApiException ex) when (ex.StatusCode == HttpStatusCode.TooManyRequests)
        {
            ShowError("Too many verification attempts. Wait a moment and try again.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            Close(null);
        }
        catch (Exception ex)
        {
            ShowError("Two-factor authentication could not be verified right now. " + ex.Message);
        }
        finally
        {
            // SetBusy replaces the text with its argument, so passing the current text keeps the
            // error ShowError just wrote. Its red color also survives, because SetBusy resets the
            // color only when value is true.
            if (IsVisible)
                SetBusy(false, statusText.Text ?? "Ready.");
        }
    }

    private void SetBusy(bool value, string status)
    {
        // Every input is disabled together, so neither typing, a second verify, nor Cancel can act
        // during a request.
        busy = value;
        codeBox.IsEnabled = !value;
        verifyButton.IsEnabled = !value;
        cancelButton.IsEnabled = !value;
        progressBar.IsVisible = value;
        statusText.Text = status;
        if (value)
            statusText.Foreground = new SolidColorBrush(Color.Parse("#667085"));
    }

    private void ShowError(string message)
    {
        statusText.Text = message;
        statusText.Foreground = new SolidColorBrush(Color.Parse("#B82727"));
    }
}
