/*
 * Shows a fixed-size modal sign-in form that offers Google, Microsoft or email-and-password login,
 * and closes with the resulting LinuxLoginSessionInfo or with null when cancelled. The three click
 * handlers follow the same path: check the busy flag, lock the form through SetBusy, ask
 * LinuxLoginSessionService for a session, switch to LinuxMfaLoginWindow when the service throws an
 * MFA challenge, then offer two-factor setup before closing. All handlers share the busy flag and
 * lifetimeCts. The token goes to every network call and child dialog, and it is cancelled when the
 * window closes, which ends pending work through filtered OperationCanceledException catches.
 * Errors are routed to ShowError, and each handler's finally unlocks the form only if the window
 * is still visible.
 */
using System;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerL;

/// <summary>
/// Controls are created once as fields, so the constructor can lay them out and the handlers,
/// SetBusy and ShowError can reach them later.
/// </summary>
internal sealed class LinuxLoginWindow : Window
{
    /// <summary>
    /// Changed only through SetBusy. Every entry point, including the Enter key in the password
    /// box, checks it, so a second click cannot start a parallel sign-in while one is still
    /// awaiting.
    /// </summary>
    private bool busy;
    private readonly TextBox emailBox = new();
    private readonly TextBox passwordBox = new();
    private readonly TextBlock errorText = new();
    private readonly TextBlock statusText = new();
    private readonly ProgressBar progressBar = new();
    private readonly Button googleButton = new();
    private readonly Button microsoftButton = new();
    private readonly Button passwordButton = new();
    private readonly Button cancelButton = new();
    /// <summary>
    /// Cancelled by the Closed handler. Its token is passed into every OAuth, session and MFA call,
    /// so closing the window mid-request aborts that work.
    /// </summary>
    private readonly CancellationTokenSource lifetimeCts = new();

    public LinuxLoginWindow()
    {
        Title = "MyDeskViewer Account Sign In";
        // With equal minimum and maximum sizes and CanResize set to false, the window stays at 470
        // by 620. The 414-wide card below leaves 28 pixels on each side.
        Width = 470;
        Height = 620;
        MinWidth = 470;
        MinHeight = 620;
        MaxWidth = 470;
        MaxHeight = 620;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#F4F7F5"));

        var card = new Border
        {
            Width = 414,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 18, 0, 16),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.Parse("#D9E1DB")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(26, 20, 26, 18)
        };

        var panel = new StackPanel { Spacing = 7 };

        panel.Children.Add(new TextBlock
        {
            Text = "MyDeskViewer",
            FontSize = 27,
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.Parse("#19211C")),
            HorizontalAlignment = HorizontalAlignment.Center
        });

        panel.Children.Add(new TextBlock
        {
            Text = "Sign in with Google, Microsoft, or your MyDeskViewer account to synchronize computers.",
            FontSize = 12.5,
            Foreground = new SolidColorBrush(Color.Parse("#5C6760")),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(8, 0, 8, 8)
        });

        googleButton.Content = "Continue with Google";
        googleButton.Height = 42;
        googleButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        googleButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        googleButton.VerticalContentAlignment = VerticalAlignment.Center;
        googleButton.Background = new SolidColorBrush(Color.Parse("#1FA64A"));
        googleButton.Foreground = Brushes.White;
        googleButton.BorderBrush = new SolidColorBrush(Color.Parse("#1FA64A"));
        googleButton.FontWeight = FontWeight.SemiBold;
        googleButton.Click += GoogleButton_Click;
        panel.Children.Add(googleButton);

        microsoftButton.Content = "Continue with Microsoft";
        microsoftButton.Height = 42;
        microsoftButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        microsoftButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        microsoftButton.VerticalContentAlignment = VerticalAlignment.Center;
        microsoftButton.Background = Brushes.White;
        microsoftButton.Foreground = new SolidColorBrush(Color.Parse("#344054"));
        microsoftButton.BorderBrush = new SolidColorBrush(Color.Parse("#B8C3BB"));
        microsoftButton.FontWeight = FontWeight.SemiBold;
        microsoftButton.Click += MicrosoftButton_Click;
        panel.Children.Add(microsoftButton);

        panel.Children.Add(new TextBlock
        {
            Text = "or sign in with email",
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(Color.Parse("#7B857E")),
            Margin = new Thickness(0, 5, 0, 2)
        });

        panel.Children.Add(new TextBlock
        {
            Text = "Email address",
            Foreground = new SolidColorBrush(Color.Parse("#344054")),
            FontWeight = FontWeight.SemiBold
        });

        emailBox.Height = 39;
        emailBox.Watermark = "name@example.com";
        emailBox.Padding = new Thickness(10, 6);
        emailBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        panel.Children.Add(emailBox);

        panel.Children.Add(new TextBlock
        {
            Text = "Password",
            Foreground = new SolidColorBrush(Color.Parse("#344054")),
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 3, 0, 0)
        });

        passwordBox.Height = 39;
        // PasswordChar only masks what is shown. The real value is still read from Text in
        // PasswordButton_Click, and it is blanked on cancel, on close and after a successful
        // password sign-in.
        passwordBox.PasswordChar = '*';
        passwordBox.Padding = new Thickness(10, 6);
        passwordBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        panel.Children.Add(passwordBox);

        // Hidden until ShowError runs. SetBusy(true) hides it again when the next request starts.
        errorText.IsVisible = false;
        errorText.Foreground = new SolidColorBrush(Color.Parse("#B82727"));
        errorText.TextWrapping = TextWrapping.Wrap;
        errorText.TextAlignment = TextAlignment.Center;
        errorText.Margin = new Thickness(0, 2, 0, 0);
        panel.Children.Add(errorText);

        passwordButton.Content = "Sign in";
        passwordButton.Height = 42;
        passwordButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        passwordButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        passwordButton.VerticalContentAlignment = VerticalAlignment.Center;
        passwordButton.Margin = new Thickness(0, 5, 0, 0);
        passwordButton.Background = new SolidColorBrush(Color.Parse("#1FA64A"));
        passwordButton.Foreground = Brushes.White;
        passwordButton.BorderBrush = new SolidColorBrush(Color.Parse("#1FA64A"));
        passwordButton.FontWeight = FontWeight.SemiBold;
        passwordButton.Click += PasswordButton_Click;
        panel.Children.Add(passwordButton);

        // Indeterminate because none of the calls report progress; SetBusy switches its
        // visibility.
        progressBar.Height = 3;
        progressBar.IsIndeterminate = true;
        progressBar.IsVisible = false;
        progressBar.Margin = new Thickness(0, 4, 0, 0);
        panel.Children.Add(progressBar);

        statusText.Text = "Ready to sign in.";
        statusText.FontSize = 11.5;
        statusText.Foreground = new SolidColorBrush(Color.Parse("#5C6760"));
        statusText.TextAlignment = TextAlignment.Center;
        statusText.TextWrapping = TextWrapping.Wrap;
        statusText.Margin = new Thickness(0, 2, 0, 0);
        panel.Children.Add(statusText);

        cancelButton.Content = "Cancel";
        cancelButton.Height = 36;
        cancelButton.MinWidth = 110;
        cancelButton.HorizontalAlignment = HorizontalAlignment.Center;
        cancelButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        cancelButton.VerticalContentAlignment = VerticalAlignment.Center;
        cancelButton.Margin = new Thickness(0, 3, 0, 0);
        // Clears the password and then closes with a null result, so a caller awaiting the dialog
        // gets no session. The button is disabled while busy, so this runs only between requests.
        cancelButton.Click += (_, _) =>
        {
            passwordBox.Text = "";
            Close(null);
        };
        panel.Children.Add(cancelButton);

        card.Child = panel;
        Content = card;
        // Receives the window only after Content holds the finished card, so the tree it gets
        // already contains every control built above.
        LinuxLocalization.TrackTree(this);

        // Enter submits the password form by calling the same handler directly. Setting Handled
        // stops the key from going further. While a request is busy, the key press is left
        // unhandled.
        passwordBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && !busy)
            {
                e.Handled = true;
                PasswordButton_Click(passwordButton, new RoutedEventArgs());
            }
        };
        // Runs on every close, including Close(session) after success. Cancelling here makes any
        // call still in flight throw OperationCanceledException, which the handlers' filtered
        // catches swallow.
        Closed += (_, _) =>
        {
            passwordBox.Text = "";
            lifetimeCts.Cancel();
        };
    }

    /// <summary>
    /// async void because it is an event handler. The final catch (Exception) turns any failure not
    /// caught earlier into a visible error.
    /// </summary>
    private async void GoogleButton_Click(object? sender, RoutedEventArgs e)
    {
        if (busy)
        {
            return;
        }

        // A cancellation is ignored only when lifetimeCts itself was cancelled, which means the
        // window has closed. A cancellation from any other source falls through to the general
        // catch and is shown as an error.
        try
        {
            SetBusy(true, "Opening Google sign-in...");
            // The callback lets the OAuth flow update the status line while it waits. The returned
            // identity gives the email shown next and the ID token sent to the session service.
            var identity = await LinuxGoogleOAuth.SignInAsync(message => statusText.Text = message, lifetimeCts.Token);
            statusText.Text = "Creating MyDeskViewer account session for " + identity.Email + "...";
            LinuxLoginSessionInfo session;

            try
            {
                session = await LinuxLoginSessionService.CreateGoogleSessionAsync(identity.IdToken, lifetimeCts.Token);
            }
            catch (LinuxMfaChallengeRequiredException challenge)
            {
                statusText.Text = "Two-factor authentication required.";
                // The service signals a required second factor by throwing. The challenge goes to
                // a modal MFA window owned by this one, which shares the lifetime token and
                // returns the finished session or null.
                var mfaSession = await new LinuxMfaLoginWindow(challenge, lifetimeCts.Token).ShowDialog<LinuxLoginSessionInfo?>(this);
                if (mfaSession == null)
                {
                    // Returning here still runs finally, which unlocks the form and resets the
                    // status to "Ready to sign in." while the error text stays visible.
                    ShowError("Two-factor authentication was cancelled.");
                    return;
                }
                session = mfaSession;
            }

            // Runs before Close so that any suggestion or setup dialog still has this window open
            // as its owner.
            await HandleMfaSetupSuggestionAsync(session);
            Close(session);
        }
        catch (OperationCanceledException) when (lifetimeCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            // After a successful Close the window is no longer visible, so the controls are left
            // alone. After a failure or a cancelled MFA step, the form is unlocked for another
            // try.
            if (IsVisible)
            {
                SetBusy(false, "Ready to sign in.");
            }
        }
    }

    private async void MicrosoftButton_Click(object? sender, RoutedEventArgs e)
    {
        if (busy)
        {
            return;
        }

        try
        {
            SetBusy(true, "Opening Microsoft sign-in in your browser...");
            // Unlike the Google flow, this returns only an ID token, so the status line cannot
            // name the account yet.
            var idToken = await LinuxMicrosoftOAuth.SignInAsync(message => statusText.Text = message, lifetimeCts.Token);
            statusText.Text = "Creating MyDeskViewer account session from Microsoft...";
            LinuxLoginSessionInfo session;

            try
            {
                session = await LinuxLoginSessionService.CreateMicrosoftSessionAsync(idToken, lifetimeCts.Token);
            }
            catch (LinuxMfaChallengeRequiredException challenge)
            {
                statusText.Text = "Two-factor authentication required.";
                var mfaSession = await new LinuxMfaLoginWindow(challenge, lifetimeCts.Token).ShowDialog<LinuxLoginSessionInfo?>(this);
                if (mfaSession == null)
                {
                    ShowError("Two-factor authentication was cancelled.");
                    return;
                }
                session = mfaSession;
            }

            // The account email from the session is copied into the email box, and the password
            // box is cleared before any follow-up dialog appears.
            emailBox.Text = session.Email;
            passwordBox.Text = "";
            await HandleMfaSetupSuggestionAsync(session);
            Close(session);
        }
        catch (LinuxMicrosoftOAuthException ex)
        {
            // Only the display message is shown to the user; the diagnostic details go to the log.
            ShowError(ex.PublicMessage);
            await LinuxLog.WriteAsync("MicrosoftButton_Click", ex.DiagnosticDetails, true);
        }
        catch (EViewApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // 401 and 429 responses from the API get fixed messages instead of the exception text.
            ShowError("Microsoft account could not be verified.");
        }
        catch (EViewApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            ShowError("Too many sign-in attempts. Try again later.");
        }
        catch (OperationCanceledException) when (lifetimeCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            // Only the exception's type name is logged here, not its message.
            await LinuxLog.WriteAsync("MicrosoftButton_Click", "Microsoft login failed: " + ex.GetType().Name, true);
        }
        finally
        {
            if (IsVisible)
            {
                SetBusy(false, "Ready to sign in.");
            }
        }
    }

    private async void PasswordButton_Click(object? sender, RoutedEventArgs e)
    {
        if (busy)
        {
            return;
        }

        // The email is trimmed and lowercased before it is checked and sent. The password is used
        // exactly as typed, spaces included.
        var email = (emailBox.Text ?? "").Trim().ToLowerInvariant();
        var password = passwordBox.Text ?? "";

        // TryCreate also accepts forms with a display name, so the parsed Address must equal the
        // whole input. For example, an input like "Name <addr>" parses to just addr, no longer
        // matches the input, and is rejected.
        if (!MailAddress.TryCreate(email, out var parsedEmail) || !string.Equals(parsedEmail.Address, email, StringComparison.OrdinalIgnoreCase))
        {
            ShowError("Enter a valid email address.");
            return;
        }

        // Allows 1 to 128 characters, so an empty box or a 129-character password is rejected
        // before any request. These early returns come before SetBusy, so the "Sign-in failed."
        // status from ShowError stays on screen.
        if (password.Length == 0 || password.Length > 128)
        {
            ShowError("Enter a valid password.");
            return;
        }

        try
        {
            SetBusy(true, "Signing in...");
            LinuxLoginSessionInfo session;

            try
            {
                session = await LinuxLoginSessionService.CreatePasswordSessionAsync(email, password, lifetimeCts.Token);
            }
            catch (LinuxMfaChallengeRequiredException challenge)
            {
                statusText.Text = "Two-factor authentication required.";
                var mfaSession = await new LinuxMfaLoginWindow(challenge, lifetimeCts.Token).ShowDialog<LinuxLoginSessionInfo?>(this);
                if (mfaSession == null)
                {
                    ShowError("Two-factor authentication was cancelled.");
                    return;
                }
                session = mfaSession;
            }

            // The password is cleared only once a session exists. On failure it is kept so the
            // user can correct it and retry.
            passwordBox.Text = "";
            await HandleMfaSetupSuggestionAsync(session);
            Close(session);
        }
        catch (EViewApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // A 401 here is reported as bad credentials, without saying which field was wrong.
            ShowError("Email or password is incorrect.");
        }
        catch (EViewApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            ShowError("Too many sign-in attempts. Try again later.");
        }
        catch (OperationCanceledException) when (lifetimeCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            if (IsVisible)
            {
                SetBusy(false, "Ready to sign in.");
            }
        }
    }

    /// <summary>
    /// Called with the final session just before the window closes. Skipped when the server did not
    /// suggest MFA setup or when the window is already closing.
    /// </summary>
    private async Task HandleMfaSetupSuggestionAsync(LinuxLoginSessionInfo session)
    {
        if (!session.MfaSetupSuggested || lifetimeCts.IsCancellationRequested)
        {
            return;
        }

        bool enable;
        try
        {
            // If the suggestion dialog cannot be shown, the error is logged and treated as no
            // decision, so the dismiss call below is skipped too.
            enable = await new LinuxMfaSuggestionWindow().ShowDialog<bool>(this);
        }
        catch (Exception ex)
        {
            await LinuxLog.WriteAsync("HandleMfaSetupSuggestionAsync", "Could not show MFA setup suggestion: " + ex.Message, false);
            return;
        }
        if (enable)
        {
            try
            {
                // Accepting opens the setup flow. If it returns false or throws, the status line
                // is updated (and the exception is logged), and sign-in continues to Close.
                var enabled = await LinuxMfaSetupWindow.ShowAsync(this, lifetimeCts.Token);
                if (!enabled)
                {
                    statusText.Text = "Signed in successfully. 2FA setup was not completed; you can enable it later from Settings.";
                }
            }
            catch (Exception ex)
            {
                statusText.Text = "Signed in successfully. 2FA setup could not be opened; you can enable it later from Settings.";
                await LinuxLog.WriteAsync("HandleMfaSetupSuggestionAsync", "MFA setup after sign-in failed: " + ex.Message, false);
            }

            // Returning here means the dismiss call runs only when the user declined.
            return;
        }

        try
        {
            // Declining tells the server to stop suggesting setup. The client is disposed by the
            // using declaration, and any error is only logged, so sign-in still completes.
            using var apiClient = LinuxLoginSessionService.CreateAuthenticatedApi();
            await apiClient.DismissMfaSetupSuggestionAsync(lifetimeCts.Token);
        }
        catch (Exception ex)
        {
            await LinuxLog.WriteAsync("HandleMfaSetupSuggestionAsync", "Could not dismiss MFA setup suggestion: " + ex.Message, false);
        }
    }

    /// <summary>
    /// Locks or unlocks every input together, Cancel included, so the form cannot be edited or
    /// closed by button while a request is pending.
    /// </summary>
    private void SetBusy(bool value, string status)
    {
        busy = value;
        googleButton.IsEnabled = !value;
        microsoftButton.IsEnabled = !value;
        passwordButton.IsEnabled = !value;
        cancelButton.IsEnabled = !value;
        emailBox.IsEnabled = !value;
        passwordBox.IsEnabled = !value;
        progressBar.IsVisible = value;
        // Only a new request clears the error; ending one keeps its error visible.
        if (value)
            errorText.IsVisible = false;
        statusText.Text = status;
    }

    /// <summary>
    /// Leaves busy and the progress bar alone. When it is called inside a handler's try, the
    /// finally that follows runs SetBusy(false, ...) and replaces this status with "Ready to sign
    /// in.", leaving only the error text visible.
    /// </summary>
    private void ShowError(string message)
    {
        errorText.Text = message;
        errorText.IsVisible = true;
        statusText.Text = "Sign-in failed.";
    }
}
