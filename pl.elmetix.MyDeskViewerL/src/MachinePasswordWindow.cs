/*
 * Shows a fixed-size modal dialog where the user enters and confirms a machine password, built
 * entirely in code. The two masked text boxes share one masking character, which the checkbox
 * toggles. The Set button's handler validates the input and closes the window with the password
 * string as its result. It reports problems in the red status line without closing. Cancel closes
 * with null, so a caller can tell a cancelled dialog from a chosen password.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace pl.elmetix.MyDeskViewerL
{
    internal sealed class MachinePasswordWindow : Window
    {
        private readonly TextBox passwordBox;
        private readonly TextBox confirmBox;
        private readonly TextBlock statusText;

        public MachinePasswordWindow()
        {
            Title = "Set machine password";
            // Width and height are pinned by equal min and max values as well as CanResize,
            // keeping the layout at exactly 480x415.
            Width = 480;
            Height = 415;
            MinWidth = 480;
            MinHeight = 415;
            MaxWidth = 480;
            MaxHeight = 415;
            CanResize = false;
            Background = new SolidColorBrush(Color.Parse("#F6F8FB"));
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            passwordBox = CreatePasswordBox();
            confirmBox = CreatePasswordBox();
            // MinHeight keeps room for one error line, so the buttons don't jump when a message
            // appears.
            statusText = new TextBlock { Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap, MinHeight = 22, Margin = new Thickness(0, 2, 0, 0) };
            var showPassword = new CheckBox { Content = "Show password", Margin = new Thickness(0, 2, 0, 0) };
            // IsChecked is nullable; comparing with true treats the indeterminate null state as
            // hidden.
            showPassword.IsCheckedChanged += (_, _) => SetPasswordVisible(showPassword.IsChecked == true);

            var save = new Button { Content = "Set password", MinWidth = 130, MinHeight = 40, Background = new SolidColorBrush(Color.Parse("#1FA64A")), Foreground = Brushes.White, BorderBrush = new SolidColorBrush(Color.Parse("#1FA64A")), BorderThickness = new Thickness(1), FontWeight = FontWeight.SemiBold, HorizontalContentAlignment = HorizontalAlignment.Center };
            save.Click += SaveButton_Click;
            var cancel = new Button { Content = "Cancel", MinWidth = 110, MinHeight = 40, Background = Brushes.White, Foreground = new SolidColorBrush(Color.Parse("#344054")), BorderBrush = new SolidColorBrush(Color.Parse("#D9E1EA")), BorderThickness = new Thickness(1), FontWeight = FontWeight.SemiBold, HorizontalContentAlignment = HorizontalAlignment.Center };
            // A null result marks cancellation; a successful save closes with the password string
            // instead.
            cancel.Click += (_, _) => Close(null);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Margin = new Thickness(0, 8, 0, 0) };
            actions.Children.Add(save);
            actions.Children.Add(cancel);

            var card = new Border { Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.Parse("#E5EAF0")), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(22) };
            var body = new StackPanel { Spacing = 8 };
            body.Children.Add(new TextBlock { Text = "Machine password", FontSize = 20, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.Parse("#111827")) });
            body.Children.Add(new TextBlock { Text = "This password will be required before a remote connection to this computer is allowed.", TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#667085")), Margin = new Thickness(0, 0, 0, 8) });
            body.Children.Add(new TextBlock { Text = "New password", Foreground = new SolidColorBrush(Color.Parse("#344054")) });
            body.Children.Add(passwordBox);
            body.Children.Add(new TextBlock { Text = "Confirm password", Foreground = new SolidColorBrush(Color.Parse("#344054")), Margin = new Thickness(0, 4, 0, 0) });
            body.Children.Add(confirmBox);
            body.Children.Add(showPassword);
            body.Children.Add(statusText);
            body.Children.Add(actions);
            card.Child = body;

            Content = new Grid { Margin = new Thickness(18), Children = { card } };
            // Called only after Content is assigned, so the whole control tree is in place when it
            // is passed in.
            LinuxLocalization.TrackTree(this);
            // Focus is set on Opened, once the window is shown, so typing starts in the first
            // field.
            Opened += (_, _) => passwordBox.Focus();
        }

        private static TextBox CreatePasswordBox() => new TextBox { Height = 34, PasswordChar = '●', Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.Parse("#D0D5DD")), BorderThickness = new Thickness(1) };

        /// <summary>
        /// Both boxes always share one setting. '\0' turns masking off, and '●' hides the text
        /// again.
        /// </summary>
        private void SetPasswordVisible(bool visible)
        {
            char passwordChar = visible ? '\0' : '●';
            passwordBox.PasswordChar = passwordChar;
            confirmBox.PasswordChar = passwordChar;
        }

        /// <summary>
        /// Checks, in order: length 3-128 (counted in UTF-16 chars), then an exact ordinal match
        /// with the confirmation. Each failure shows a message, focuses the field to correct and
        /// keeps the window open. An untouched box gives null Text, which is treated as "" and so
        /// fails the length check.
        /// </summary>
        private void SaveButton_Click(object? sender, RoutedEventArgs e)
        {
            string password = passwordBox.Text ?? "";
            string confirmation = confirmBox.Text ?? "";
            if (password.Length < 3)
            {
                statusText.Text = "Password must contain at least 3 characters.";
                passwordBox.Focus();
                return;
            }
            if (password.Length > 128)
            {
                statusText.Text = "Password cannot exceed 128 characters.";
                passwordBox.Focus();
                return;
            }
            if (!string.Equals(password, confirmation, StringComparison.Ordinal))
            {
                statusText.Text = "Passwords do not match.";
                confirmBox.Focus();
                return;
            }
            Close(password);
        }
    }
}
