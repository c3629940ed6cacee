/*
 * Collects one computer entry (name, description, machine ID, group, optional new group and
 * optional access password) in a fixed-size Avalonia window and saves it through an authenticated
 * API client. The constructor builds the whole layout in code and seeds the group list with a
 * single default row, so the combo box is usable before any network call. When the window opens,
 * LoadGroupsAsync replaces that row with the account's groups, or falls back to the default row on
 * failure. Save_Click validates the input, resolves the machine ID, optionally ensures a new group
 * and upserts the peer; it closes with true on success, and Cancel closes with false. The saving
 * flag and the disabled Save button block a second save while one is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerL
{
    internal sealed class LinuxPeerAddWindow : Window
    {
        /// <summary>
        /// The default group is ID 1 named "All". NormalizeGroupName forces this name for ID 1
        /// whatever the server calls it.
        /// </summary>
        private const string DefaultGroupName = "All";
        private const double DefaultGroupId = 1;

        /// <summary>
        /// An immutable ID/name pair. ToString returns Name, so the ComboBox shows the group name
        /// without an item template.
        /// </summary>
        private sealed class GroupRow
        {
            public GroupRow(double id, string name)
            {
                Id = id;
                Name = name;
            }

            public double Id { get; }

            public string Name { get; }

            public override string ToString()
            {
                return Name;
            }
        }

        private readonly TextBox nameBox = new();
        private readonly TextBox descriptionBox = new();
        private readonly TextBox machineIdBox = new();
        private readonly ComboBox groupBox = new();
        private readonly TextBox newGroupBox = new();
        private readonly TextBox passwordBox = new() { PasswordChar = '●' };
        private readonly CheckBox showPasswordBox = new() { Content = "Show password" };
        private readonly TextBlock statusText = new();
        private readonly Button saveButton = new();
        /// <summary>
        /// This list backs the combo box only until a successful load. After that the box is bound
        /// to a separate sorted copy, and this list stays in server order.
        /// </summary>
        private readonly List<GroupRow> groups = new();
        /// <summary>
        /// Set for the duration of an API save so that repeated clicks return early instead of
        /// saving twice.
        /// </summary>
        private bool saving;

        public LinuxPeerAddWindow()
        {
            Title = "Add computer";
            Width = 450;
            Height = 650;
            MinWidth = 450;
            MinHeight = 650;
            MaxWidth = 450;
            MaxHeight = 650;
            CanResize = false;
            Background = Brush("#F1F4F6");
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            nameBox.Height = 34;
            descriptionBox.Height = 34;
            machineIdBox.Height = 34;
            groupBox.Height = 34;
            newGroupBox.Height = 34;
            passwordBox.Height = 34;
            // Seeding the default row means a selection exists even before the API answers, or if
            // it never does.
            groups.Add(new GroupRow(DefaultGroupId, DefaultGroupName));
            groupBox.ItemsSource = groups;
            groupBox.SelectedIndex = 0;

            showPasswordBox.Margin = new Thickness(0, 2, 0, 0);
            showPasswordBox.IsCheckedChanged += (_, _) =>
            {
                // IsChecked is a nullable bool, so only an explicit true reveals the text. A
                // PasswordChar of '\0' turns masking off; null or false restores the bullet.
                passwordBox.PasswordChar = showPasswordBox.IsChecked == true ? '\0' : '●';
            };
            statusText.Foreground = Brush("#667085");
            statusText.FontSize = 11;
            statusText.TextWrapping = TextWrapping.Wrap;
            statusText.MinHeight = 22;

            saveButton.Content = "Save";
            ApplyGreenButton(saveButton, 96);
            saveButton.Click += Save_Click;
            var cancelButton = SecondaryButton("Cancel", 96);
            // The false result tells the opener that nothing was saved.
            cancelButton.Click += (_, _) => Close(false);
            var buttons = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Spacing = 10,
                Margin = new Thickness(0, 12, 0, 0)
            };
            buttons.Children.Add(saveButton);
            buttons.Children.Add(cancelButton);

            var body = new StackPanel { Spacing = 7 };
            body.Children.Add(new TextBlock { Text = "Add computer", FontSize = 20, FontWeight = FontWeight.SemiBold, Foreground = Brush("#111827") });
            body.Children.Add(new TextBlock { Text = "Save a computer in your account list. Groups are synchronized with your MyDeskViewer account.", FontSize = 11, Foreground = Brush("#667085"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            AddField(body, "Name", nameBox);
            AddField(body, "Description", descriptionBox);
            AddField(body, "Machine ID", machineIdBox);
            AddField(body, "Group", groupBox);
            AddField(body, "New group (optional)", newGroupBox);
            body.Children.Add(new TextBlock
            {
                Text = "Choose an account group above, or type a new group name to create it.",
                FontSize = 10.5,
                Foreground = Brush("#667085"),
                TextWrapping = TextWrapping.Wrap
            });
            AddField(body, "Remote machine password", passwordBox);
            body.Children.Add(showPasswordBox);
            body.Children.Add(new TextBlock { Text = "Optional. Enter the password provided by the remote computer. This form does not change that computer’s password.", FontSize = 10.5, Foreground = Brush("#667085"), TextWrapping = TextWrapping.Wrap });
            body.Children.Add(statusText);

            // The star row lets the form scroll inside the fixed height. The Auto row keeps the
            // Save and Cancel buttons visible below it.
            var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), RowSpacing = 8 };
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Content = body
            };
            Grid.SetRow(scroll, 0);
            root.Children.Add(scroll);
            Grid.SetRow(buttons, 1);
            root.Children.Add(buttons);

            Content = Card(root);
            LinuxLocalization.TrackTree(this);
            // Loading waits for Opened so the window appears first. LoadGroupsAsync catches its
            // own exceptions, so this async lambda does not throw.
            Opened += async (_, _) => await LoadGroupsAsync();
        }

        private async Task LoadGroupsAsync()
        {
            try
            {
                SetStatus("Loading account groups...", false);
                // The client is disposed when the method leaves this block, on success or failure.
                using var apiClient = LinuxLoginSessionService.CreateAuthenticatedApi();
                var bootstrap = await apiClient.GetBootstrapAsync();
                groups.Clear();
                foreach (var group in bootstrap.Groups)
                {
                    var name = NormalizeGroupName(group.Name, group.Id);
                    // Duplicate IDs keep only their first occurrence. If the server returns ID 5
                    // twice, the second row is dropped.
                    if (groups.All(x => x.Id != group.Id))
                    {
                        groups.Add(new GroupRow(group.Id, name));
                    }
                }

                // The default group is added even when the server omits it, so a selection target
                // always exists.
                if (groups.All(x => x.Id != DefaultGroupId))
                {
                    groups.Add(new GroupRow(DefaultGroupId, DefaultGroupName));
                }

                // The default group sorts first, then the rest by name, case-insensitively. For
                // IDs {3:"beta", 1:"All", 2:"Alpha"} the order is All, Alpha, beta.
                var ordered = groups.OrderBy(x => x.Id == DefaultGroupId ? 0 : 1).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
                groupBox.ItemsSource = ordered;
                // The default row is always present at this point, so the fallback to the first
                // item only applies if that changes.
                groupBox.SelectedItem = ordered.FirstOrDefault(x => x.Id == DefaultGroupId) ?? ordered.FirstOrDefault();
                // The plural follows the count: 1 gives "1 account group" and 3 gives "3 account
                // groups".
                SetStatus($"Loaded {ordered.Count} account group{(ordered.Count == 1 ? "" : "s")}.", false);
                nameBox.Focus();
            }
            catch (Exception ex)
            {
                // Any failure, including one partway through filling the list, resets the combo
                // box to the single default row bound to the shared list.
                groups.Clear();
                groups.Add(new GroupRow(DefaultGroupId, DefaultGroupName));
                groupBox.ItemsSource = groups;
                groupBox.SelectedIndex = 0;
                SetStatus("Could not load account groups. All will be used. " + ex.Message);
                await LinuxLog.WriteAsync("LinuxPeerAddWindow", "Group load failed: " + ex.Message, true);
                nameBox.Focus();
            }
        }

        /// <summary>
        /// This is an async void event handler. Validation failures return before the try, and API
        /// failures are caught below, so nothing escapes to the caller.
        /// </summary>
        private async void Save_Click(object? sender, RoutedEventArgs e)
        {
            if (saving) return;

            var name = (nameBox.Text ?? "").Trim();
            var description = (descriptionBox.Text ?? "").Trim();
            var machineId = (machineIdBox.Text ?? "").Trim();
            var newGroup = (newGroupBox.Text ?? "").Trim();
            // The password is trimmed, so surrounding spaces are neither counted by
            // ValidatePassword nor sent to the API.
            var accessPassword = (passwordBox.Text ?? "").Trim();

            if (machineId.Length == 0)
            {
                SetStatus("Machine ID is required.");
                machineIdBox.Focus();
                return;
            }

            // A blank name falls back to the machine ID, so the saved entry always has a label.
            if (name.Length == 0)
            {
                name = machineId;
            }

            // ValidatePassword shows its own message and focuses the password box, so this method
            // only needs to stop.
            if (!ValidatePassword(accessPassword))
            {
                return;
            }

            // The flag and the disabled button are set before the first await, so a click during
            // the save is ignored.
            saving = true;
            saveButton.IsEnabled = false;
            SetStatus("Saving through API...", false);
            try
            {
                using var apiClient = LinuxLoginSessionService.CreateAuthenticatedApi();
                // The value returned by the service replaces the typed machine ID, and that
                // resolved value is what gets saved and logged.
                machineId = await LinuxFriendlyMachineIdService.ResolveForContactsAsync(apiClient, machineId, CancellationToken.None);
                // If nothing usable is selected, the save falls back to the default group.
                var selectedGroup = groupBox.SelectedItem as GroupRow ?? new GroupRow(DefaultGroupId, DefaultGroupName);
                var groupId = selectedGroup.Id;
                var groupName = selectedGroup.Name;
                // A typed new-group name takes precedence over the combo selection. The group is
                // created or found first, and its returned ID and normalized name are used.
                if (newGroup.Length > 0)
                {
                    var ensured = await apiClient.EnsureGroupAsync(newGroup);
                    groupId = ensured.Id;
                    groupName = NormalizeGroupName(ensured.Name, ensured.Id);
                }

                // The description is sent as UserMachine and the display name as OwnName. An empty
                // access password is passed through unchanged.
                var peer = await apiClient.UpsertPeerAsync(new EViewApiPeerUpsertRequest
                {
                    MachineId = machineId,
                    UserMachine = description,
                    OwnName = name,
                    GroupId = groupId,
                    GroupName = groupName,
                    Merge = 0,
                    AccessPassword = accessPassword
                });
                // A non-positive ID counts as a failed save and is routed to the catch block, so
                // the window stays open and shows the message.
                if (peer.Id <= 0) throw new InvalidOperationException("The API did not save the computer.");
                await LinuxLog.WriteAsync("LinuxPeerAddWindow", $"Added peer through API, peerId={peer.Id}, machineId={peer.MachineId}, group={peer.GroupName}.", true);
                Close(true);
            }
            catch (Exception ex)
            {
                SetStatus("Save error: " + ex.Message);
                // The status line shows only the message, while the log gets the full exception
                // text.
                await LinuxLog.WriteAsync("LinuxPeerAddWindow", "Add peer failed: " + ex, true);
            }
            finally
            {
                // This runs after Close(true) as well, and after a failure it lets the user retry.
                saving = false;
                saveButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// An empty password is accepted because the field is optional. Otherwise the length must
        /// be 4 to 128 characters inclusive: "abc" fails, "abcd" passes and 129 characters fail.
        /// </summary>
        private bool ValidatePassword(string password)
        {
            if (password.Length == 0) return true;
            if (password.Length < 4)
            {
                SetStatus("Access password must contain at least 4 characters.");
                passwordBox.Focus();
                return false;
            }
            if (password.Length > 128)
            {
                SetStatus("Access password cannot exceed 128 characters.");
                passwordBox.Focus();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Messages default to the red error color. Pass false for neutral grey progress text.
        /// </summary>
        private void SetStatus(string text, bool error = true)
        {
            statusText.Text = text;
            statusText.Foreground = Brush(error ? "#C01048" : "#667085");
        }

        /// <summary>
        /// ID 1 always returns "All". A blank or null name becomes "Group {id}", so ID 7 with no
        /// name gives "Group 7". Any other name is trimmed.
        /// </summary>
        private static string NormalizeGroupName(string? value, double id)
        {
            if (id == DefaultGroupId)
            {
                return DefaultGroupName;
            }

            return string.IsNullOrWhiteSpace(value) ? $"Group {id}" : value.Trim();
        }

        /// <summary>
        /// Adds a bold label followed by its control, so each field reads top to bottom in the
        /// form's stack.
        /// </summary>
        private static void AddField(StackPanel body, string label, Control control)
        {
            body.Children.Add(new TextBlock { Text = label, Foreground = Brush("#344054"), FontWeight = FontWeight.SemiBold, FontSize = 12, Margin = new Thickness(0, 3, 0, 0) });
            body.Children.Add(control);
        }

        /// <summary>
        /// Wraps the whole form in a rounded, bordered panel with an 18-pixel outer margin.
        /// </summary>
        private static Border Card(Control child) => new()
        {
            Margin = new Thickness(18),
            Padding = new Thickness(20),
            Background = Brush("#F9FBFC"),
            BorderBrush = Brush("#D8E0E6"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Child = child
        };

        private static Button SecondaryButton(string text, double width)
        {
            return new Button
            {
                Content = text,
                Width = width,
                Height = 36,
                Background = Brush("#F8FAFB"),
                Foreground = Brush("#344054"),
                BorderBrush = Brush("#CBD5DD"),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeight.SemiBold,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Styles an existing button in place, unlike SecondaryButton, because saveButton is a
        /// field created before the constructor runs.
        /// </summary>
        private static void ApplyGreenButton(Button button, double width)
        {
            button.Width = width;
            button.Height = 36;
            button.Background = Brush("#1FA64A");
            button.Foreground = Brushes.White;
            button.BorderBrush = Brush("#1FA64A");
            button.BorderThickness = new Thickness(1);
            button.FontWeight = FontWeight.SemiBold;
            button.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            button.VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center;
        }

        /// <summary>
        /// Parses a hex color string and returns a new brush on each call.
        /// </summary>
        private static SolidColorBrush Brush(string color) => new(Color.Parse(color));

    }
}
