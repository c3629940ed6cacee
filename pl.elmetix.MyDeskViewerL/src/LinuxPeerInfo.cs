/*
 * Holds one remote peer's reported state for a bindable list row and derives its display text and
 * colours from that state. The caller fills the plain auto-properties, which raise no change
 * events, so after updating them the caller calls RefreshComputed to tell bindings that every
 * derived value may have changed. Alias, LocalGroup, IsFavorite, ShowGroupHeader and
 * GroupHeaderText raise their own events, plus those for the derived properties that read them.
 * Derived properties are recomputed on every read, never cached. Their state follows one priority:
 * a problem wins over connectability, which wins over offline.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media;

namespace pl.elmetix.MyDeskViewerL
{
    internal sealed class LinuxPeerInfo : INotifyPropertyChanged
    {
        private bool isFavorite;
        private bool showGroupHeader;

        /// <summary>
        /// These auto-properties raise no PropertyChanged, so a binding to a value derived from
        /// them, such as StatusText from HasProblem, updates only after RefreshComputed is called.
        /// </summary>
        public int Id { get; set; }
        public double SavedPeerId { get; set; }
        public string Role { get; set; } = "unknown";
        public string Udp { get; set; } = "no";
        public string Name { get; set; } = "unknown";
        public string Login { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string Version { get; set; } = "0";
        public int ScreenW { get; set; }
        public int ScreenH { get; set; }
        public long SeenMs { get; set; }
        public long PingMs { get; set; }
        public long PongMs { get; set; }
        public long PingNonce { get; set; }
        public long PongNonce { get; set; }
        public string Remote { get; set; } = "";
        public bool HasProblem { get; set; }
        public string ProblemReason { get; set; } = "";
        public string AccessPassword { get; set; } = "";
        public bool IsTls { get; set; }
        public bool SupportsSecurityV2 { get; set; }
        public bool HasMachineState { get; set; }
        public DateTime? FirstSeenUtc { get; set; }
        public DateTime? LastSeenUtc { get; set; }
        public DateTime? LastDbUpdateUtc { get; set; }

        private string alias = "";
        /// <summary>
        /// Starts as "All", the same value the getter and setter use for a blank group, so a new
        /// peer already sits in the default group.
        /// </summary>
        private string localGroup = "All";
        private string groupHeaderText = "";

        public string Alias
        {
            get { return alias; }
            set
            {
                if (alias == value) return;
                alias = value ?? "";
                // RaiseComputed also announces DisplayName, which returns the alias whenever the
                // alias is not blank.
                RaiseComputed();
            }
        }

        public string LocalGroup
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(localGroup)) return localGroup;
                return "All";
            }
            set
            {
                // Null or blank becomes "All" and other names are trimmed, e.g. "  Office " is
                // stored as "Office". The comparison runs after cleaning, so assigning "Office "
                // afterwards raises nothing.
                var clean = string.IsNullOrWhiteSpace(value) ? "All" : value.Trim();
                if (localGroup == clean) return;
                localGroup = clean;
                OnPropertyChanged(nameof(LocalGroup));
                // DetailLine begins with the group name, so it has to be re-announced whenever the
                // group changes.
                OnPropertyChanged(nameof(DetailLine));
            }
        }

        public bool IsFavorite
        {
            get { return isFavorite; }
            set
            {
                if (isFavorite == value) return;
                isFavorite = value;
                OnPropertyChanged(nameof(IsFavorite));
                // FavoriteButtonText is derived from this flag, so the button label follows
                // without a RefreshComputed call.
                OnPropertyChanged(nameof(FavoriteButtonText));
            }
        }


        public bool ShowGroupHeader
        {
            get { return showGroupHeader; }
            set
            {
                if (showGroupHeader == value) return;
                showGroupHeader = value;
                OnPropertyChanged(nameof(ShowGroupHeader));
            }
        }

        public string GroupHeaderText
        {
            get { return groupHeaderText; }
            set
            {
                var clean = value ?? "";
                if (groupHeaderText == clean) return;
                groupHeaderText = clean;
                OnPropertyChanged(nameof(GroupHeaderText));
            }
        }

        /// <summary>
        /// Role must equal "sender" ignoring case, there must be no problem, and Id must be
        /// positive. For example, Role "Sender", HasProblem false and Id 0 give false, so the row
        /// reads Offline.
        /// </summary>
        public bool CanConnect { get { return Role.Equals("sender", StringComparison.OrdinalIgnoreCase) && !HasProblem && Id > 0; } }
        /// <summary>
        /// Falls through alias, then login, then host name, and a whitespace-only alias or login
        /// counts as missing.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Alias)) return Alias;
                if (!string.IsNullOrWhiteSpace(Login)) return Login;
                return Name;
            }
        }
        public string HostDisplayName
        {
            get
            {
                // A blank name or the default "unknown" falls back to DeviceId, which may itself
                // be empty.
                if (string.IsNullOrWhiteSpace(Name) || Name.Equals("unknown", StringComparison.OrdinalIgnoreCase)) return DeviceId;
                return Name;
            }
        }
        /// <summary>
        /// A problem overrides connectability: with HasProblem set, the text comes from
        /// BuildProblemText even if every other Online condition holds.
        /// </summary>
        public string StatusText { get { if (HasProblem) return BuildProblemText(); return CanConnect ? "Online" : "Offline"; } }
        public string FavoriteButtonText { get { return IsFavorite ? "Unfavorite" : "Favorite"; } }
        public string DetailLine { get { return LocalGroup + "   " + HostDisplayName + "   " + FormatVersion(Version); } }
        public string IpAddressText { get { return ExtractRemoteIp(Remote); } }
        public string FirstSeenText { get { return FormatDate(FirstSeenUtc); } }
        public string LastSeenText { get { return FormatDate(LastSeenUtc); } }
        public string VersionText { get { return FormatVersion(Version); } }
        /// <summary>
        /// Each read parses the hex colour and builds a new brush, and the four brushes below
        /// repeat the same three-way choice of problem, connectable or other.
        /// </summary>
        public IBrush StatusBrush { get { return new SolidColorBrush(Color.Parse(HasProblem ? "#D99000" : (CanConnect ? "#1FA64A" : "#98A2B3"))); } }
        public IBrush RowBackgroundBrush { get { return new SolidColorBrush(Color.Parse(HasProblem ? "#FFFDF7" : (CanConnect ? "#FFFFFF" : "#F7F9FB"))); } }
        public IBrush RowBorderBrush { get { return new SolidColorBrush(Color.Parse(HasProblem ? "#E8D9A8" : (CanConnect ? "#D9E5DE" : "#DDE3E8"))); } }
        public IBrush StatusPillBackgroundBrush { get { return new SolidColorBrush(Color.Parse(HasProblem ? "#FFF4CE" : (CanConnect ? "#EAF8EF" : "#EEF2F5"))); } }
        public IBrush StatusTextBrush { get { return new SolidColorBrush(Color.Parse(HasProblem ? "#8A6200" : (CanConnect ? "#1A8A45" : "#667085"))); } }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises every derived property, including FavoriteButtonText, but not the plain data
        /// properties themselves, so bindings directly on values like Name are not refreshed by it.
        /// </summary>
        public void RefreshComputed()
        {
            OnPropertyChanged(nameof(CanConnect));
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(HostDisplayName));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(DetailLine));
            OnPropertyChanged(nameof(IpAddressText));
            OnPropertyChanged(nameof(FirstSeenText));
            OnPropertyChanged(nameof(LastSeenText));
            OnPropertyChanged(nameof(VersionText));
            OnPropertyChanged(nameof(StatusBrush));
            OnPropertyChanged(nameof(RowBackgroundBrush));
            OnPropertyChanged(nameof(RowBorderBrush));
            OnPropertyChanged(nameof(StatusPillBackgroundBrush));
            OnPropertyChanged(nameof(StatusTextBrush));
            OnPropertyChanged(nameof(FavoriteButtonText));
        }

        private void RaiseComputed()
        {
            OnPropertyChanged(nameof(Alias));
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(DetailLine));
        }

        private string BuildProblemText()
        {
            // Null counts as empty, and the reason is trimmed and upper-cased, so " tls_required "
            // maps to "TLS required". An unknown or empty reason yields "Client problem".
            var reason = (ProblemReason ?? "").Trim().ToUpperInvariant();
            switch (reason)
            {
                case "LEGACY_PROTOCOL":
                    return "Legacy protocol";
                case "LEGACY_PLAINTEXT":
                case "SECURITY_V2_REQUIRED":
                case "LEGACY_UPDATE_REQUIRED":
                    return "Update required";
                case "TLS_REQUIRED":
                    return "TLS required";
                default:
                    return "Client problem";
            }
        }

        private static string FormatVersion(string version)
        {
            var clean = (version ?? "").Trim();
            // Null, blank or "0" (the property's default) render as "-". Otherwise a "v" is
            // prefixed unless one is present in either case, so "1.4.2" becomes "v1.4.2" and "V2"
            // stays "V2".
            if (clean.Length == 0 || clean == "0") return "-";
            return clean.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? clean : "v" + clean;
        }

        private static string FormatDate(DateTime? value)
        {
            // A missing date and DateTime.MinValue both show "-".
            if (value == null || value.Value == DateTime.MinValue) return "-";
            // A value of Local or Unspecified kind is relabelled as UTC without shifting its clock
            // value, then converted to the machine's local time for display.
            var dt = value.Value.Kind == DateTimeKind.Utc ? value.Value : DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);
            return dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        }

        private static string ExtractRemoteIp(string remote)
        {
            var clean = (remote ?? "").Trim();
            if (clean.Length == 0) return "-";
            // In bracketed form, "[fe80::1]:5000" gives "fe80::1". "[]" has end 1, fails the
            // check, and is finally returned unchanged.
            if (clean.StartsWith("[", StringComparison.Ordinal))
            {
                int end = clean.IndexOf(']');
                if (end > 1) return clean.Substring(1, end - 1);
            }
            int first = clean.IndexOf(':');
            int last = clean.LastIndexOf(':');
            if (first > 0 && first == last)
            {
                if (int.TryParse(clean.Substring(last + 1), out _)) return clean.Substring(0, last);
            }
            return clean;
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
