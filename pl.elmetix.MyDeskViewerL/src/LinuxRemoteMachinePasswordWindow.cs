/*
 * Shows a fixed-size modal dialog that asks for the password of a remote machine, identified by a
 * computer name and an optional machine id. The constructor builds the whole control tree in code:
 * a card with heading texts, a masked text box, a hidden error line and two buttons. The answer
 * travels as the window's close result. Cancel closes with null, while Connect validates the text
 * and closes with the password string, which is non-empty and at most 128 characters.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace pl.elmetix.MyDeskViewerL
{
    internal sealed class LinuxRemoteMachinePasswordWindow : Window
    {
        /// <summary>
        /// Read only in Connect_Click. PasswordChar only masks what is drawn, and the typed text
        /// stays in Text unmasked.
        /// </summary>
        private readonly TextBox passwordBox = new TextBox();
        /// <summary>
        /// Hidden until a failed validation gives it a message.
        /// </summary>
        private readonly TextBlock errorText = new TextBlock();

        public LinuxRemoteMachinePasswordWindow(string computerName, string machineId)
        {
            Title = "Machine password";
            // Equal minimum and maximum sizes, together with CanResize false, pin the window at
            // 460 by 330.
            Width = 460;
            Height = 330;
            MinWidth = 460;
            MinHeight = 330;
            MaxWidth = 460;
            MaxHeight = 330;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.Parse("#F1F5F2"));

            var card = new Border
            {
                Width = 390,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.Parse("#D6DED8")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(28, 24)
            };

            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(new TextBlock
            {
                Text = "Machine password required",
                FontSize = 20,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.Parse("#19211C"))
            });
            // A blank computer name is replaced by a generic label so this heading line is never
            // empty.
            panel.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(computerName) ? "Remote computer" : computerName,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.Parse("#344054"))
            });
            // The id line is added only when an id is present, and a long id is cut with an
            // ellipsis rather than wrapped.
            if (!string.IsNullOrWhiteSpace(machineId))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = machineId,
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.Parse("#667085")),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }
            panel.Children.Add(new TextBlock
            {
                Text = "Enter the password configured on the remote MyDeskViewer computer.",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.Parse("#667085")),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 4)
            });

            passwordBox.Height = 40;
            passwordBox.PasswordChar = '*';
            passwordBox.Watermark = "Machine password";
            passwordBox.Padding = new Thickness(10, 7);
            panel.Children.Add(passwordBox);

            errorText.Text = "";
            errorText.IsVisible = false;
            errorText.Foreground = new SolidColorBrush(Color.Parse("#B82727"));
            errorText.FontSize = 11;
            panel.Children.Add(errorText);

            // Two equal star columns with a fixed 10-pixel spacer column between them. The buttons
            // go in columns 0 and 2, and column 1 stays empty.
            var buttons = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*"), Margin = new Thickness(0, 8, 0, 0) };
            var cancel = new Button
            {
                Content = "Cancel",
                Height = 38,
                Background = Brushes.White,
                Foreground = new SolidColorBrush(Color.Parse("#344054")),
                BorderBrush = new SolidColorBrush(Color.Parse("#D0D5DD")),
                BorderThickness = new Thickness(1)
            };
            var connect = new Button
            {
                Content = "Connect",
                Height = 38,
                Background = new SolidColorBrush(Color.Parse("#1FA64A")),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.Parse("#1FA64A")),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeight.SemiBold
            };
            Grid.SetColumn(cancel, 0);
            Grid.SetColumn(connect, 2);
            // A null result is how the caller tells a cancel apart from an entered password.
            cancel.Click += (_, _) => Close(null);
            connect.Click += Connect_Click;
            buttons.Children.Add(cancel);
            buttons.Children.Add(connect);
            panel.Children.Add(buttons);

            card.Child = panel;
            Content = card;
            // Called after Content is set, so the full control tree built above is already
            // attached to the window it receives.
            LinuxLocalization.TrackTree(this);

            // Focus is requested once the window has opened, so the user can type straight away.
            Opened += (_, _) => passwordBox.Focus();
        }

        private void Connect_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // A null Text counts as empty. Only the length is checked, so whitespace-only input
            // passes.
            var value = passwordBox.Text ?? "";
            if (value.Length == 0)
            {
                errorText.Text = "Enter the machine password.";
                errorText.IsVisible = true;
                passwordBox.Focus();
                return;
            }
            // Length counts UTF-16 characters, so 128 is accepted and 129 is rejected, and the
            // dialog stays open with the message shown.
            if (value.Length > 128)
            {
                errorText.Text = "The machine password is too long.";
                errorText.IsVisible = true;
                passwordBox.Focus();
                return;
            }
            // Reached only with 1 to 128 characters, and the only path that closes with a non-null
            // result.
            Close(value);
        }
    }
}
