/*
 * A fixed-size Avalonia dialog edits a remote computer's display name, group and stored access
 * password, then saves them through the authenticated API. The constructor builds the whole
 * control tree in code and leaves all network work to the Opened event. On open, LoadAsync fetches
 * bootstrap data, finds the matching saved peer, fills the group list and picks the initial
 * selection. Save_Click validates the inputs, ensures the target group exists on the server,
 * upserts the peer and closes with true on success. The existingPeer field carries the loaded
 * record into saving, and the saving flag ignores further clicks while a save is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerL
{
    /// <summary>
    /// Peer editor: loads bootstrap groups and peers, ensures the chosen group and upserts the peer.
    /// </summary>
    internal sealed class LinuxPeerEditWindow : Window
    {
        /// <summary>
        /// Fallback name for any blank group name; LoadAsync adds a row with DefaultGroupId when
        /// the server returns none, so the list always has at least this row.
        /// </summary>
        private const string DefaultGroupName = "All";
        private const double DefaultGroupId = 1;

        private readonly LinuxPeerInfo peer;
        private readonly TextBox aliasBox;
        private readonly ComboBox groupBox;
        private readonly TextBox newGroupBox;
        private readonly TextBox passwordBox;
        private readonly CheckBox showPasswordBox;
        private readonly TextBlock statusText;
        private readonly Button saveButton;
        /// <summary>
        /// Rows deduplicated by id and rebuilt on every load; the combo box is bound to a sorted
        /// copy, not to this list.
        /// </summary>
        private readonly List<GroupRow> groups = new List<GroupRow>();

        /// <summary>
        /// Server record matched by FindSavedPeer; it stays null until loading finishes or when
        /// nothing matches, and then saving uses peer.SavedPeerId and Merge 0.
        /// </summary>
        private EViewApiPeerDto existingPeer;
        /// <summary>
        /// Set only for the span of one save, so extra clicks on Save are ignored.
        /// </summary>
        private bool saving;

        public LinuxPeerEditWindow(LinuxPeerInfo peer)
        {
            this.peer = peer;
            Title = "Edit computer";
            Width = 440;
            Height = 610;
            MinWidth = 440;
            MinHeight = 610;
            MaxWidth = 440;
            MaxHeight = 610;
            CanResize = false;
            Background = Brush("#F1F4F6");
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            aliasBox = new TextBox { Text = peer.Alias, Height = 34 };
            groupBox = new ComboBox { Height = 34 };
            newGroupBox = new TextBox { Height = 34 };
            // Starts masked and prefilled with the locally known password, with null shown as
            // empty.
            passwordBox = new TextBox { PasswordChar = '●', Height = 34, Text = peer.AccessPassword ?? "" };
            showPasswordBox = new CheckBox { Content = "Show password" };
            showPasswordBox.IsCheckedChanged += ShowPassword_Changed;
            statusText = new TextBlock { Foreground = Brush("#667085"), FontSize = 11, TextWrapping = TextWrapping.Wrap, MinHeight = 22 };
            saveButton = new Button { Content = "Save" };
            ApplyGreenButton(saveButton, 96);
            saveButton.Click += Save_Click;
            var cancelButton = SecondaryButton("Cancel", 96);
            cancelButton.Click += Cancel_Click;

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 10,
                Margin = new Thickness(0, 12, 0, 0)
            };
            buttons.Children.Add(saveButton);
            buttons.Children.Add(cancelButton);

            var body = new StackPanel { Spacing = 7 };
            body.Children.Add(new TextBlock { Text = "Edit computer", FontSize = 20, FontWeight = FontWeight.SemiBold, Foreground = Brush("#111827") });
            body.Children.Add(new TextBlock { Text = peer.DisplayName + " · groups synchronized with your MyDeskViewer account", FontSize = 11, Foreground = Brush("#667085"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            AddField(body, "Display name", aliasBox);
            AddField(body, "Group", groupBox);
            AddField(body, "New group (optional)", newGroupBox);
            AddField(body, "Remote machine password", passwordBox);
            body.Children.Add(showPasswordBox);
            body.Children.Add(new TextBlock { Text = "Enter the password supplied by the remote computer. Saving it here does not generate or change the remote password.", FontSize = 10.5, Foreground = Brush("#667085"), TextWrapping = TextWrapping.Wrap });
            body.Children.Add(statusText);

            var outer = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto"),
                RowSpacing = 8
            };
            var scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Content = body
            };
            Grid.SetRow(scroller, 0);
            outer.Children.Add(scroller);
            Grid.SetRow(buttons, 1);
            outer.Children.Add(buttons);
            Content = Card(outer);

            LinuxLocalization.TrackTree(this);
            // Loading waits for Opened, so the window is already visible and can show the "Loading
            // groups..." status.
            Opened += Window_Opened;
        }

        /// <summary>
        /// Loads once per open; a failure shows the message in the status line and logs it, leaving
        /// the window usable with whatever the boxes already hold.
        /// </summary>
        private async Task LoadAsync()
        {
            try
            {
                SetStatus("Loading groups...");
                using (var apiClient = LinuxLoginSessionService.CreateAuthenticatedApi())
                {
                    var bootstrap = await apiClient.GetBootstrapAsync();
                    existingPeer = FindSavedPeer(bootstrap);

                    if (existingPeer != null)
                    {
                        // Server values only fill fields that are still blank, so a local alias or
                        // password takes precedence.
                        if (string.IsNullOrWhiteSpace(aliasBox.Text)) aliasBox.Text = existingPeer.OwnName;
                        if (string.IsNullOrWhiteSpace(passwordBox.Text)) passwordBox.Text = existingPeer.AccessPassword ?? "";
                    }

                    groups.Clear();
                    foreach (var group in bootstrap.Groups)
                    {
                        var name = NormalizeGroupName(group.Name);
                        // The first group seen for an id wins; later rows with the same id are
                        // dropped even when their names differ.
                        if (groups.All(x => x.Id != group.Id))
                        {
                            groups.Add(new GroupRow(group.Id, name));
                        }
                    }
                    if (groups.All(x => x.Id != DefaultGroupId))
                    {
                        groups.Insert(0, new GroupRow(DefaultGroupId, DefaultGroupName));
                    }

                    // The default group always sorts first, the rest alphabetically ignoring case;
                    // for example ids 1 "All", 7 "work", 3 "Home" give All, Home, work.
                    var sorted = groups.OrderBy(x => x.Id == DefaultGroupId ? 0 : 1).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
                    groupBox.ItemsSource = sorted;

                    GroupRow selected = null;
                    // Selection falls back in order: by the server's group id when positive, then
                    // by name against the saved group name or the peer's local group (blank
                    // meaning "All"), then the first row.
                    if (existingPeer != null && existingPeer.GroupId > 0)
                    {
                        selected = sorted.FirstOrDefault(x => x.Id == existingPeer.GroupId);
                    }
                    var currentGroup = NormalizeGroupName(existingPeer?.GroupName ?? peer.LocalGroup);
                    if (selected == null)
                    {
                        selected = sorted.FirstOrDefault(x => string.Equals(x.Name, currentGroup, StringComparison.OrdinalIgnoreCase));
                    }
                    groupBox.SelectedItem = selected ?? sorted.FirstOrDefault();

                    SetStatus("Ready.");
                    aliasBox.Focus();
                }
            }
            catch (Exception ex)
            {
                SetStatus("Could not load groups: " + ex.Message, true);
                await LinuxLog.WriteAsync(nameof(LinuxPeerEditWindow), "Edit load failed: " + ex, true);
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // A click during a running save returns at once.
            if (saving) return;
            var alias = (aliasBox.Text ?? "").Trim();
            var typedGroup = (newGroupBox.Text ?? "").Trim();
            var selectedGroupName = (groupBox.SelectedItem as GroupRow)?.Name ?? DefaultGroupName;
            // Text typed in "New group" overrides the combo selection; "  Lab " becomes "Lab", and
            // with nothing typed and nothing selected the name is "All".
            var groupName = NormalizeGroupName(typedGroup.Length > 0 ? typedGroup : selectedGroupName);
            var accessPassword = (passwordBox.Text ?? "").Trim();
            // Validation runs before the button is disabled, so a rejected password leaves the
            // window editable with an error in the status line.
            if (!ValidatePassword(accessPassword)) return;

            var machineId = (peer.DeviceId ?? "").Trim();
            var userMachine = (peer.Login ?? "").Trim();
            // At least one of device id and login is needed for the server to identify the
            // machine.
            if (machineId.Length == 0 && userMachine.Length == 0)
            {
                SetStatus("Missing peer target.", true);
                return;
            }

            saving = true;
            saveButton.IsEnabled = false;
            SetStatus("Saving through API...");
            try
            {
                using (var apiClient = LinuxLoginSessionService.CreateAuthenticatedApi())
                {
                    // The group is ensured first so the upsert gets the server's id and its stored
                    // spelling of the name rather than the typed text.
                    var group = await apiClient.EnsureGroupAsync(groupName);
                    // PeerId prefers the record found on load over the locally stored id; OwnName
                    // falls back from alias to login to device id.
                    var saved = await apiClient.UpsertPeerAsync(new EViewApiPeerUpsertRequest
                    {
                        PeerId = existingPeer?.Id ?? peer.SavedPeerId,
                        MachineId = machineId,
                        UserMachine = userMachine,
                        OwnName = alias.Length > 0 ? alias : (userMachine.Length > 0 ? userMachine : machineId),
                        GroupId = group.Id,
                        GroupName = group.Name,
                        Merge = existingPeer?.Merge ?? 0,
                        AccessPassword = accessPassword
                    });
                    // A non-positive id counts as failure and is routed into the catch block,
                    // which shows it in the status line.
                    if (saved.Id <= 0)
                    {
                        throw new InvalidOperationException("The API did not save the computer.");
                    }
                    await LinuxLog.WriteAsync(nameof(LinuxPeerEditWindow), $"Edited peer through API, peerId={saved.Id}, machineId={saved.MachineId}, group={saved.GroupName}.", true);
                    // Returning true lets the opener tell a successful save from Cancel, which
                    // closes with false.
                    Close(true);
                }
            }
            catch (Exception ex)
            {
                SetStatus("Save error: " + ex.Message, true);
                await LinuxLog.WriteAsync(nameof(LinuxPeerEditWindow), "Edit peer failed: " + ex, true);
            }
            finally
            {
                // Runs on every path, including after Close, so a failed save can be retried.
                saving = false;
                saveButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Matches by saved id first, then by device id or login compared trimmed and
        /// case-insensitively, so " ABC " matches "abc"; blank keys are skipped so an empty value
        /// never matches peers that also lack one.
        /// </summary>
        private EViewApiPeerDto FindSavedPeer(EViewApiBootstrapResponse bootstrap)
        {
            if (peer.SavedPeerId > 0)
            {
                var byId = bootstrap.Peers.FirstOrDefault(x => x.Id == peer.SavedPeerId);
                if (byId != null) return byId;
            }
            var machineId = NormalizeKey(peer.DeviceId);
            var login = NormalizeKey(peer.Login);
            return bootstrap.Peers.FirstOrDefault(x =>
                (machineId.Length > 0 && NormalizeKey(x.MachineId) == machineId) ||
                (login.Length > 0 && NormalizeKey(x.UserMachine) == login));
        }

        /// <summary>
        /// Empty means no password and is accepted; otherwise the trimmed length must be 4 to 128
        /// inclusive, and on failure focus moves to the box.
        /// </summary>
        private bool ValidatePassword(string password)
        {
            if (password.Length == 0) return true;
            if (password.Length < 4)
            {
                SetStatus("Access password must contain at least 4 characters.", true);
                passwordBox.Focus();
                return false;
            }
            if (password.Length > 128)
            {
                SetStatus("Access password cannot exceed 128 characters.", true);
                passwordBox.Focus();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Errors use a red tone and normal messages the grey tone also used by the subtitle text.
        /// </summary>
        private void SetStatus(string text, bool error = false)
        {
            statusText.Text = text;
            statusText.Foreground = Brush(error ? "#C01048" : "#667085");
        }

        private static string NormalizeGroupName(string value)
        {
            // Blank or whitespace maps to the default group so comparisons and saving never see an
            // empty name.
            return string.IsNullOrWhiteSpace(value) ? DefaultGroupName : value.Trim();
        }

        private static string NormalizeKey(string value)
        {
            // Used only for matching; the values sent to the server are trimmed but keep their
            // case.
            return string.IsNullOrWhiteSpace(value) ? "" : value.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Puts a bold label directly above the control in the shared stack.
        /// </summary>
        private static void AddField(StackPanel body, string label, Control control)
        {
            body.Children.Add(new TextBlock { Text = label, Foreground = Brush("#344054"), FontWeight = FontWeight.SemiBold, FontSize = 12, Margin = new Thickness(0, 3, 0, 0) });
            body.Children.Add(control);
        }

        private static Border Card(Control child)
        {
            return new Border
            {
                Margin = new Thickness(18),
                Padding = new Thickness(20),
                Background = Brush("#F9FBFC"),
                BorderBrush = Brush("#D8E0E6"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Child = child
            };
        }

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
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Styles a button created elsewhere, so its Click handler and content stay as they are.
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
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            button.VerticalContentAlignment = VerticalAlignment.Center;
        }

        private static SolidColorBrush Brush(string color)
        {
            return new SolidColorBrush(Color.Parse(color));
        }

        /// <summary>
        /// The combo box shows ToString, which is the name; ids are compared with == against server
        /// ids.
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
            public override string ToString() { return Name; }
        }

        private void ShowPassword_Changed(object sender, RoutedEventArgs e)
        {
            // '\0' turns masking off; unchecked or indeterminate restores the bullet.
            passwordBox.PasswordChar = showPasswordBox.IsChecked == true ? '\0' : '●';
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close(false);
        }

        /// <summary>
        /// An async void handler is acceptable here because LoadAsync catches and reports its own
        /// exceptions.
        /// </summary>
        private async void Window_Opened(object sender, EventArgs e)
        {
            await LoadAsync();
        }

    }
}
