/*
 * Shows a remote computer's screen and forwards local pointer, keyboard and text input to it
 * through a LinuxRemoteSession. When the window opens it connects once, either as a guest with a
 * device id and password or as a known peer with a password prompt, then subscribes to session
 * events and sends the stream profile and a monitor-list request. Frame events only record size
 * and sequence and post one coalesced render to the UI thread, which copies the session's current
 * frame into a WriteableBitmap. Input handlers turn image coordinates and key names into remote
 * pixels and Windows virtual-key codes. The integer flags started, closing and sessionEnded are
 * set with Interlocked, and CloseSessionAsync swaps the session field out atomically, so
 * disconnect, remote close, guest idle timeout, connect failure and window closing dispose a
 * session at most once.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using System.Runtime.InteropServices;

namespace pl.elmetix.MyDeskViewerL
{
    public sealed partial class LinuxRemoteWindow : Window
    {
        /// <summary>
        /// Monotonic clock for the 20 ms pointer-move throttle; it starts with the window, so
        /// lastPointerMoveMs at 0 compares against real elapsed time.
        /// </summary>
        private readonly Stopwatch pointerStopwatch = Stopwatch.StartNew();
        /// <summary>
        /// Virtual-key codes whose key-down went to the remote side and has not been released yet.
        /// KeyUp forwards a release only for codes it removes from here, and focus loss or session
        /// close sends releases for whatever remains.
        /// </summary>
        private readonly HashSet<int> pressedRemoteKeys = new HashSet<int>();
        private readonly AppConfig config;
        private readonly LinuxPeerInfo peer;
        /// <summary>
        /// Cancels the connect and every send made with its token. In the peer constructor it is
        /// linked to the parent token, so cancelling the parent cancels it too; the Closing handler
        /// cancels and disposes it.
        /// </summary>
        private readonly CancellationTokenSource lifetimeCts;

        /// <summary>
        /// Null before the connect returns and after CloseSessionAsync swaps it out; each handler
        /// copies it to a local first, so a concurrent swap cannot null it in the middle of a call.
        /// </summary>
        private LinuxRemoteSession? session;
        private WriteableBitmap? currentBitmap;
        /// <summary>
        /// 0 or 1; ScheduleRender sets it and RenderLatestFrame clears it, so at most one render is
        /// queued on the dispatcher.
        /// </summary>
        private int renderScheduled;
        /// <summary>
        /// Sequence of the newest frame the session reported; after a render it is compared with
        /// the sequence actually copied to decide whether another render is needed.
        /// </summary>
        private int latestFrameSequence;
        private byte latestCaptureKind;
        /// <summary>
        /// Remote frame size, written from session callbacks with volatile writes and read on the
        /// UI thread for bitmap size and pointer mapping; while either is 0, pointer mapping fails
        /// and nothing is sent.
        /// </summary>
        private int remoteWidth;
        private int remoteHeight;
        /// <summary>
        /// Last remote point sent in a move; -1 means none yet, so the first move never matches it.
        /// </summary>
        private int lastRemoteX = -1;
        private int lastRemoteY = -1;
        private long lastPointerMoveMs;
        /// <summary>
        /// Local Ctrl, Alt and Meta state from key events; while any is set, ordinary keys go out
        /// as virtual-key events and TextInput is ignored.
        /// </summary>
        private bool ctrlDown;
        private bool altDown;
        private bool metaDown;
        /// <summary>
        /// True while the monitor list is rebuilt, so selection changes caused by the rebuild are
        /// not sent back as a monitor request.
        /// </summary>
        private bool updatingMonitors;
        /// <summary>
        /// Kept even before a session exists; the connect sends whatever profile is selected at
        /// that moment.
        /// </summary>
        private int selectedStreamProfileId = LinuxStreamProfiles.DefaultId;
        /// <summary>
        /// Checks inactivity every 5 seconds; the session is closed only after 10 minutes without
        /// forwarded input.
        /// </summary>
        private readonly DispatcherTimer guestIdleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        private readonly bool guestMode;
        /// <summary>
        /// Environment.TickCount64 of the last forwarded guest input; 0 means not yet touched, and
        /// the idle check then does nothing.
        /// </summary>
        private long lastGuestActivityMs;
        /// <summary>
        /// Set to 1 by disconnect, remote close, idle timeout or connect failure; once set, input
        /// handlers return, renders stop rescheduling and the combo boxes stay disabled.
        /// </summary>
        private int sessionEnded;
        /// <summary>
        /// Guards Opened so a second Opened event does not start another connect.
        /// </summary>
        private int started;
        /// <summary>
        /// Set by the first Closing; it also tells a connect that finishes afterwards to close the
        /// session it got.
        /// </summary>
        private int closing;

        /// <summary>
        /// Placeholder window with no peer: Opened is not wired, so no connection is attempted, the
        /// image takes no pointer input and the button reads Close. Closing is still wired, and its
        /// cleanup finds no session and only cancels the token.
        /// </summary>
        public LinuxRemoteWindow()
        {
            this.config = new AppConfig();
            this.peer = new LinuxPeerInfo { Name = "Remote computer", Role = "sender" };
            this.lifetimeCts = new CancellationTokenSource();
            InitializeComponent();

            RemoteNameText.Text = "Remote computer";
            RemoteStatusText.Text = "No remote session selected";
            WaitingTitleText.Text = "No remote session selected";
            WaitingDetailsText.Text = "Open a remote computer from MyDeskViewer.";
            WaitingProgressBar.IsVisible = false;
            QualityComboBox.IsEnabled = false;
            MonitorComboBox.IsVisible = false;
            MonitorComboBox.IsEnabled = false;
            ScreenImage.IsHitTestVisible = false;
            DisconnectButton.Content = "Close";
            this.Closing += LinuxRemoteWindow_Closing;
        }

        /// <summary>
        /// Main constructor for a known peer or, through the guest constructor, a guest session;
        /// the lifetime token follows the parent token. The quality combo stays disabled until the
        /// connect and its first requests succeed.
        /// </summary>
        internal LinuxRemoteWindow(AppConfig config, LinuxPeerInfo peer, CancellationToken parentToken, bool guestMode = false)
        {
            this.config = config;
            this.peer = peer;
            this.guestMode = guestMode;
            this.lifetimeCts = CancellationTokenSource.CreateLinkedTokenSource(parentToken);

            InitializeComponent();

            Title = "MyDeskViewer - " + peer.DisplayName;
            RemoteNameText.Text = peer.DisplayName;
            RemoteStatusText.Text = "Opening secure TLS session...";
            WaitingTitleText.Text = "Connecting to " + peer.DisplayName;
            LinuxLocalization.TrackTree(this);

            QualityComboBox.ItemsSource = LinuxStreamProfiles.All;
            QualityComboBox.SelectedItem = LinuxStreamProfiles.Get(selectedStreamProfileId);
            QualityComboBox.IsEnabled = false;
            MonitorComboBox.IsVisible = false;
            MonitorComboBox.IsEnabled = false;
            // Focusable so that the Focus call in PointerPressed lets ScreenImage receive KeyDown,
            // KeyUp and TextInput.
            ScreenImage.Focusable = true;
            ScreenImage.PointerMoved += ScreenImage_PointerMoved;
            ScreenImage.PointerPressed += ScreenImage_PointerPressed;
            ScreenImage.PointerReleased += ScreenImage_PointerReleased;
            ScreenImage.PointerWheelChanged += ScreenImage_PointerWheelChanged;
            ScreenImage.KeyDown += ScreenImage_KeyDown;
            ScreenImage.KeyUp += ScreenImage_KeyUp;
            ScreenImage.TextInput += ScreenImage_TextInput;
            ScreenImage.LostFocus += ScreenImage_LostFocus;
            // The idle tick is wired only for guest sessions; for other peers the timer never
            // raises anything here.
            if (guestMode)
            {
                guestIdleTimer.Tick += GuestIdleTimer_Tick;
            }
            Opened += LinuxRemoteWindow_Opened;
            Closing += LinuxRemoteWindow_Closing;
        }

        /// <summary>
        /// Guest entry point: wraps the machine id and access password in a peer with Id 0 and sets
        /// guestMode, so Opened connects with ConnectGuestAsync.
        /// </summary>
        internal LinuxRemoteWindow(AppConfig config, string machineId, string accessPassword, CancellationToken parentToken)
            : this(config, new LinuxPeerInfo
            {
                Id = 0,
                DeviceId = machineId,
                Name = machineId,
                Role = "sender",
                AccessPassword = accessPassword
            }, parentToken, guestMode: true)
        {
        }

        /// <summary>
        /// Connect sequence, run once: connect, subscribe to session events, start the session,
        /// send the profile, request monitors, then enable the UI. Being async void, every failure
        /// is caught inside, and the catch clauses tell apart cancellation, a session ended during
        /// setup, and a real failure.
        /// </summary>
        private async void LinuxRemoteWindow_Opened(object? sender, EventArgs e)
        {
            // Exchange returns the old value, so only the first Opened sees 0 and continues.
            if (Interlocked.Exchange(ref started, 1) != 0)
            {
                return;
            }

            try
            {
                await LinuxLog.WriteAsync(nameof(LinuxRemoteWindow_Opened), $"Remote window opening peer={peer.DisplayName}, id={peer.Id}, deviceId={peer.DeviceId}.", false);
                // A guest connects with the stored device id and password; a known peer passes
                // PromptForRemoteMachinePasswordAsync to ConnectAsync as its password callback.
                session = guestMode
                    ? await LinuxRemoteSession.ConnectGuestAsync(config, peer.DeviceId, peer.AccessPassword, lifetimeCts.Token)
                    : await LinuxRemoteSession.ConnectAsync(config, peer, PromptForRemoteMachinePasswordAsync, lifetimeCts.Token);
                // A window closed while the connect was finishing ran its cleanup with no session,
                // so the session it still returned is closed here.
                if (Volatile.Read(ref closing) != 0)
                {
                    await CloseSessionAsync();
                    return;
                }
                // Handlers are attached before Start, so anything the session raises once started
                // reaches them.
                session.FrameChanged += Session_FrameChanged;
                session.ScreenSizeChanged += Session_ScreenSizeChanged;
                session.MonitorListReceived += Session_MonitorListReceived;
                session.StatusChanged += Session_StatusChanged;
                session.Closed += Session_Closed;
                session.Start();
                // Touching activity here starts the 10-minute countdown at connect time; left at
                // 0, the idle check would never fire.
                if (guestMode)
                {
                    TouchGuestActivity();
                    guestIdleTimer.Start();
                }
                // The profile goes out before the monitor request; either one throwing lands in
                // the catch clauses below.
                await session.SetStreamProfileAsync(selectedStreamProfileId, lifetimeCts.Token);
                await session.RequestMonitorListAsync(lifetimeCts.Token);
                // A session that either side ended while those requests were awaited stays ended.
                if (Volatile.Read(ref sessionEnded) != 0)
                {
                    return;
                }

                // Input and quality selection are enabled only after both initial requests have
                // succeeded.
                QualityComboBox.IsEnabled = true;
                ScreenImage.IsHitTestVisible = true;
                DisconnectButton.Content = "Disconnect";
                RemoteStatusText.Text = $"Connected - session {session.SessionId} - {session.TransportStatus}";
                WaitingTitleText.Text = "Connected";
                WaitingDetailsText.Text = "Waiting for the first full screen frame...";
                FrameInfoText.Text = $"Session {session.SessionId} - {session.TransportStatus}";
                await LinuxLog.WriteAsync(nameof(LinuxRemoteWindow_Opened), $"Remote viewer connected sid={session.SessionId}, peer={peer.DisplayName}. Waiting for frame data.", false);
            }
            catch (OperationCanceledException) when (lifetimeCts.IsCancellationRequested)
            {
            }
            catch (Exception) when (Volatile.Read(ref sessionEnded) != 0)
            {
                // The session was ended (Disconnect or the remote side) while it was being set
                // up; the window already shows why.
            }
            catch (Exception ex)
            {
                // A session that connected but failed its first requests is closed, so it does
                // not keep streaming behind the failure panel.
                await CloseSessionAsync();
                // The failure panel shows the exception message; with sessionEnded set, the Close
                // button closes the window instead of trying to disconnect.
                RemoteStatusText.Text = "Connection failed";
                WaitingTitleText.Text = "Connection failed";
                WaitingDetailsText.Text = ex.Message;
                WaitingProgressBar.IsVisible = false;
                QualityComboBox.IsEnabled = false;
                ScreenImage.IsHitTestVisible = false;
                DisconnectButton.Content = "Close";
                DisconnectButton.IsEnabled = true;
                Interlocked.Exchange(ref sessionEnded, 1);
                await LinuxLog.WriteAsync(nameof(LinuxRemoteWindow_Opened), "Remote viewer connection failed: " + ex, true);
            }
        }

        /// <summary>
        /// Called from the session, possibly off the UI thread; it only stores metadata and
        /// schedules a render. Pixels are copied later from the session's current frame, so frames
        /// that arrive between renders are skipped rather than queued.
        /// </summary>
        private void Session_FrameChanged(LinuxRemoteFrameInfo frame)
        {
            Volatile.Write(ref remoteWidth, frame.Width);
            Volatile.Write(ref remoteHeight, frame.Height);
            Volatile.Write(ref latestFrameSequence, frame.Sequence);
            latestCaptureKind = frame.CaptureKind;
            ScheduleRender();
        }

        /// <summary>
        /// Only the caller that flips renderScheduled from 0 to 1 posts a render. For example,
        /// three frames arriving before the UI thread runs produce a single RenderLatestFrame call.
        /// </summary>
        private void ScheduleRender()
        {
            if (Interlocked.Exchange(ref renderScheduled, 1) != 0)
            {
                return;
            }

            Dispatcher.UIThread.Post(RenderLatestFrame, DispatcherPriority.Render);
        }

        /// <summary>
        /// Runs on the UI thread and copies the session's current frame straight into the bitmap's
        /// locked buffer, using the buffer's row stride. The frame copied can be newer than the one
        /// that scheduled the render, and its own width and height replace the stored size.
        /// </summary>
        private void RenderLatestFrame()
        {
            // Stays 0 when an early return skips the copy, so any positive latestFrameSequence
            // leads the finally block to try again.
            int renderedSequence = 0;
            try
            {
                LinuxRemoteSession? currentSession = session;
                if (currentSession == null)
                {
                    return;
                }

                int width = Volatile.Read(ref remoteWidth);
                int height = Volatile.Read(ref remoteHeight);
                if (width <= 0 || height <= 0)
                {
                    return;
                }

                // The bitmap is created or replaced to match the stored size before locking; it
                // stays null only if creation threw.
                EnsureWriteableBitmap(width, height);
                if (currentBitmap == null)
                {
                    return;
                }

                using (ILockedFramebuffer locked = currentBitmap.Lock())
                {
                    // False means nothing was copied, and the screen keeps its previous contents.
                    if (!currentSession.TryCopyCurrentFrame(locked.Address, locked.RowBytes, out LinuxRemoteFrameInfo renderedFrame))
                    {
                        return;
                    }

                    renderedSequence = renderedFrame.Sequence;
                    Volatile.Write(ref remoteWidth, renderedFrame.Width);
                    Volatile.Write(ref remoteHeight, renderedFrame.Height);
                    // The first successful copy hides the waiting panel.
                    WaitingPanel.IsVisible = false;
                    RemoteStatusText.Text = $"Connected - session {currentSession.SessionId} - {currentSession.TransportStatus}";
                    LinuxStreamProfileOption profile = LinuxStreamProfiles.Get(selectedStreamProfileId);
                    FrameInfoText.Text = $"{renderedFrame.Width}x{renderedFrame.Height} - {currentSession.TransportStatus} - frame {renderedFrame.Sequence} - {CaptureKindName(latestCaptureKind)} - P{profile.Id} {profile.Name}";
                }
            }
            catch (Exception ex)
            {
                _ = LinuxLog.WriteAsync(nameof(RenderLatestFrame), "Remote frame render failed: " + ex.Message, true);
            }
            finally
            {
                // The flag is cleared before the sequence check, so a frame reported in between
                // either posts its own render or is caught by this check. Example: frame 41 was
                // copied while frame 42 had already been reported, so another render is posted;
                // this stops once the session has ended.
                Interlocked.Exchange(ref renderScheduled, 0);
                if (Volatile.Read(ref latestFrameSequence) > renderedSequence && Volatile.Read(ref sessionEnded) == 0)
                {
                    ScheduleRender();
                }
            }
        }

        /// <summary>
        /// Reuses the bitmap while its pixel size matches. Otherwise it makes a 96 DPI BGRA
        /// premultiplied bitmap and assigns it to the image before disposing the old one, so the
        /// image is not left showing a disposed bitmap.
        /// </summary>
        private void EnsureWriteableBitmap(int width, int height)
        {
            if (currentBitmap != null && currentBitmap.PixelSize.Width == width && currentBitmap.PixelSize.Height == height)
            {
                return;
            }

            Bitmap? oldBitmap = currentBitmap;
            currentBitmap = new WriteableBitmap(
                new Avalonia.PixelSize(width, height),
                new Avalonia.Vector(96, 96),
                Avalonia.Platform.PixelFormat.Bgra8888,
                AlphaFormat.Premul);
            ScreenImage.Source = currentBitmap;
            oldBitmap?.Dispose();
        }

        /// <summary>
        /// Label for the status line; any other kind, including 0, shows "FRAME".
        /// </summary>
        private static string CaptureKindName(byte kind)
        {
            return kind switch
            {
                1 => "DX FULL",
                2 => "EcoDX",
                3 => "GDI FULL",
                4 => "MAG FULL",
                5 => "EcoDX BR",
                6 => "EcoDX BGR24",
                7 => "EcoDX BGR24 BR",
                _ => "FRAME"
            };
        }

        /// <summary>
        /// Updates the size used by pointer mapping and the next render, and ignores non-positive
        /// sizes; it does not schedule a render, so the bitmap is resized when the next frame is
        /// drawn.
        /// </summary>
        private void Session_ScreenSizeChanged(int width, int height)
        {
            if (width <= 0 || height <= 0)
            {
                return;
            }

            Volatile.Write(ref remoteWidth, width);
            Volatile.Write(ref remoteHeight, height);
        }

        /// <summary>
        /// Posted to the UI thread; the details text is replaced only while the waiting panel is
        /// visible, that is before the first frame or after the session ends.
        /// </summary>
        private void Session_StatusChanged(string status)
        {
            Dispatcher.UIThread.Post(() =>
            {
                RemoteStatusText.Text = status;
                if (WaitingPanel.IsVisible)
                {
                    WaitingDetailsText.Text = status;
                }
            });
        }

        /// <summary>
        /// Remote-side end: the UI switches to the ended state, but the session object stays in the
        /// session field until a later CloseSessionAsync, for example from the window's Closing
        /// handler.
        /// </summary>
        private void Session_Closed(string reason)
        {
            Dispatcher.UIThread.Post(() =>
            {
                ShowDisconnectedState(reason);
                DisconnectButton.IsEnabled = true;
            });
        }

        /// <summary>
        /// Sends pointer moves at most once per 20 ms and only when the remote pixel changed.
        /// Example: after a send at 0 ms, moves at 5 ms and 18 ms are dropped and one at 21 ms is
        /// sent; a dropped position is not sent later.
        /// </summary>
        private async void ScreenImage_PointerMoved(object? sender, PointerEventArgs e)
        {
            LinuxRemoteSession? currentSession = session;
            if (Volatile.Read(ref sessionEnded) != 0 || currentSession == null)
            {
                return;
            }

            if (!TryGetRemotePoint(e.GetPosition(ScreenImage), out int x, out int y))
            {
                return;
            }

            long now = pointerStopwatch.ElapsedMilliseconds;
            if (x == lastRemoteX && y == lastRemoteY)
            {
                return;
            }
            if (now - lastPointerMoveMs < 20)
            {
                return;
            }
            lastPointerMoveMs = now;
            TouchGuestActivity();
            lastRemoteX = x;
            lastRemoteY = y;

            try
            {
                await currentSession.SendMouseMoveAsync(x, y, true, lifetimeCts.Token);
            }
            catch (OperationCanceledException) when (lifetimeCts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                await LinuxLog.WriteAsync(nameof(ScreenImage_PointerMoved), "Remote mouse move failed: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Focuses the image so later key events reach it, then maps the pointer update kind to a
        /// button. Kinds not matched by GetMouseButton give 0 and leave the event unhandled.
        /// </summary>
        private async void ScreenImage_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            LinuxRemoteSession? currentSession = session;
            if (Volatile.Read(ref sessionEnded) != 0 || currentSession == null)
            {
                return;
            }

            if (!TryGetRemotePoint(e.GetPosition(ScreenImage), out int x, out int y))
            {
                return;
            }

            ScreenImage.Focus();
            byte button = GetMouseButton(e.GetCurrentPoint(ScreenImage).Properties.PointerUpdateKind.ToString());
            if (button == 0)
            {
                return;
            }

            e.Handled = true;
            TouchGuestActivity();
            try
            {
                await currentSession.SendMouseButtonAsync(x, y, button, true, lifetimeCts.Token);
            }
            catch (Exception ex)
            {
                await LinuxLog.WriteAsync(nameof(ScreenImage_PointerPressed), "Remote mouse down failed: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Same mapping as for presses, using the release kind; for example a name containing
        /// LeftButton maps to 1 and is sent with the down flag false.
        /// </summary>
        private async void ScreenImage_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            LinuxRemoteSession? currentSession = session;
            if (Volatile.Read(ref sessionEnded) != 0 || currentSession == null)
            {
                return;
            }

            if (!TryGetRemotePoint(e.GetPosition(ScreenImage), out int x, out int y))
            {
                return;
            }

            byte button = GetMouseButton(e.GetCurrentPoint(ScreenImage).Properties.PointerUpdateKind.ToString());
            if (button == 0)
            {
                return;
            }

            e.Handled = true;
            TouchGuestActivity();
            try
            {
                await currentSession.SendMouseButtonAsync(x, y, button, false, lifetimeCts.Token);
            }
            catch (Exception ex)
            {
                await LinuxLog.WriteAsync(nameof(ScreenImage_PointerReleased), "Remote mouse up failed: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Scales the wheel delta to 120 per unit: 1.0 gives 120 and 0.5 gives 60. A small nonzero
        /// delta such as -0.004 rounds to 0 and is raised to -120, while 0.0005 is below the
        /// threshold and dropped.
        /// </summary>
        private async void ScreenImage_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            LinuxRemoteSession? currentSession = session;
            if (Volatile.Read(ref sessionEnded) != 0 || currentSession == null)
            {
                return;
            }

            if (!TryGetRemotePoint(e.GetPosition(ScreenImage), out int x, out int y))
            {
                return;
            }

            int delta = (int)Math.Round(e.Delta.Y * 120);
            if (delta == 0 && Math.Abs(e.Delta.Y) > 0.001)
            {
                delta = Math.Sign(e.Delta.Y) * 120;
            }
            if (delta == 0)
            {
                return;
            }

            e.Handled = true;
            TouchGuestActivity();
            try
            {
                await currentSession.SendMouseWheelAsync(x, y, delta, lifetimeCts.Token);
            }
            catch (Exception ex)
            {
                await LinuxLog.WriteAsync(nameof(ScreenImage_PointerWheelChanged), "Remote mouse wheel failed: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Forwards modifiers, special keys, and any mappable key while Ctrl, Alt or Meta is held;
        /// plain characters are left to TextInput. Example: A alone is not sent here and arrives as
        /// text, while Ctrl+A sends code 65. Shift is not one of the three, so Shift+A also arrives
        /// as text.
        /// </summary>
        private async void ScreenImage_KeyDown(object? sender, KeyEventArgs e)
        {
            LinuxRemoteSession? currentSession = session;
            if (Volatile.Read(ref sessionEnded) != 0 || currentSession == null)
            {
                return;
            }

            string keyName = e.Key.ToString();
            // Modifier state is updated before the filter, so the Ctrl press itself already counts
            // as a held modifier.
            UpdateModifierState(keyName, true);
            if ((!IsModifierKeyName(keyName) && !IsSpecialKeyName(keyName) && !ctrlDown && !altDown && !metaDown) ||
                !TryGetWindowsVirtualKey(keyName, out int virtualKey))
            {
                return;
            }

            // Recording the code lets KeyUp and the release-all path send the matching key-up.
            pressedRemoteKeys.Add(virtualKey);
            e.Handled = true;
            TouchGuestActivity();
            try
            {
                await currentSession.SendKeyAsync(virtualKey, true, lifetimeCts.Token);
            }
            catch (Exception ex)
            {
                await LinuxLog.WriteAsync(nameof(ScreenImage_KeyDown), $"Remote key down failed key={keyName}, vk={virtualKey}: {ex.Message}", true);
            }
        }

        /// <summary>
        /// Releases only keys whose key-down was sent, found by removing them from
        /// pressedRemoteKeys. Modifier state is updated afterwards, even when the session has
        /// ended, so the local flags do not stick.
        /// </summary>
        private async void ScreenImage_KeyUp(object? sender, KeyEventArgs e)
        {
            LinuxRemoteSession? currentSession = session;
            string keyName = e.Key.ToString();
            if (Volatile.Read(ref sessionEnded) == 0 &&
                currentSession != null &&
                TryGetWindowsVirtualKey(keyName, out int virtualKey) &&
                pressedRemoteKeys.Remove(virtualKey))
            {
                e.Handled = true;
                TouchGuestActivity();
                try
                {
                    await currentSession.SendKeyAsync(virtualKey, false, lifetimeCts.Token);
                }
                catch (Exception ex)
                {
                    await LinuxLog.WriteAsync(nameof(ScreenImage_KeyUp), $"Remote key up failed key={keyName}, vk={virtualKey}: {ex.Message}", true);
                }
            }

            UpdateModifierState(keyName, false);
        }

        /// <summary>
        /// Sends the whole typed string. It is skipped while Ctrl, Alt or Meta is held, because
        /// KeyDown sends those combinations as virtual keys.
        /// </summary>
        private async void ScreenImage_TextInput(object? sender, TextInputEventArgs e)
        {
            LinuxRemoteSession? currentSession = session;
            if (Volatile.Read(ref sessionEnded) != 0 || currentSession == null || string.IsNullOrEmpty(e.Text) || ctrlDown || altDown || metaDown)
            {
                return;
            }

            e.Handled = true;
            TouchGuestActivity();
            try
            {
                await currentSession.SendTextAsync(e.Text, lifetimeCts.Token);
            }
            catch (Exception ex)
            {
                await LinuxLog.WriteAsync(nameof(ScreenImage_TextInput), "Remote text input failed: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Losing focus releases every forwarded key so none stays held on the remote side.
        /// </summary>
        private async void ScreenImage_LostFocus(object? sender, RoutedEventArgs e)
        {
            await ReleasePressedRemoteKeysAsync();
        }

        /// <summary>
        /// Takes a snapshot of the pressed keys and clears them and the modifier flags before
        /// awaiting, so the loop does not iterate a set that handlers change meanwhile. Releases
        /// use CancellationToken.None so they are still sent after the lifetime token is cancelled,
        /// and their errors are ignored. CloseSessionAsync passes the session explicitly because
        /// the field is already null by then.
        /// </summary>
        private async Task ReleasePressedRemoteKeysAsync(LinuxRemoteSession? targetSession = null)
        {
            LinuxRemoteSession? currentSession = targetSession ?? session;
            if (currentSession == null || pressedRemoteKeys.Count == 0)
            {
                pressedRemoteKeys.Clear();
                ctrlDown = altDown = metaDown = false;
                return;
            }

            int[] keys = pressedRemoteKeys.ToArray();
            pressedRemoteKeys.Clear();
            ctrlDown = altDown = metaDown = false;
            foreach (int vk in keys)
            {
                try
                {
                    await currentSession.SendKeyAsync(vk, false, CancellationToken.None);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Treats the frame as scaled uniformly to fit and centred in the control, and rejects
        /// points in the empty bands. Example: a 1000x600 control with a 1920x1080 frame gives
        /// scale 0.5208, a 1000x562.5 image and a top band of 18.75; the point (501, 301) maps to
        /// (961, 541).
        /// </summary>
        private bool TryGetRemotePoint(Avalonia.Point point, out int x, out int y)
        {
            x = 0;
            y = 0;
            int targetWidth = Volatile.Read(ref remoteWidth);
            int targetHeight = Volatile.Read(ref remoteHeight);
            double controlWidth = ScreenImage.Bounds.Width;
            double controlHeight = ScreenImage.Bounds.Height;
            // A control size of 1 or less means layout has not produced a usable area yet.
            if (targetWidth <= 0 || targetHeight <= 0 || controlWidth <= 1 || controlHeight <= 1)
            {
                return false;
            }

            double scale = Math.Min(controlWidth / targetWidth, controlHeight / targetHeight);
            if (scale <= 0)
            {
                return false;
            }

            double imageWidth = targetWidth * scale;
            double imageHeight = targetHeight * scale;
            double left = (controlWidth - imageWidth) / 2.0;
            double top = (controlHeight - imageHeight) / 2.0;
            double localX = point.X - left;
            double localY = point.Y - top;
            if (localX < 0 || localY < 0 || localX >= imageWidth || localY >= imageHeight)
            {
                return false;
            }

            // Clamping keeps floating-point rounding at the right or bottom edge from producing a
            // coordinate equal to the frame size.
            x = Math.Clamp((int)Math.Floor(localX / scale), 0, targetWidth - 1);
            y = Math.Clamp((int)Math.Floor(localY / scale), 0, targetHeight - 1);
            return true;
        }

        /// <summary>
        /// Matches by substring on the PointerUpdateKind name, so both the pressed and the released
        /// names of a button give the same code: 1 left, 2 right, 3 middle, 0 anything else.
        /// </summary>
        private static byte GetMouseButton(string updateKind)
        {
            if (updateKind.Contains("LeftButton", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }
            if (updateKind.Contains("RightButton", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }
            if (updateKind.Contains("MiddleButton", StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }
            return 0;
        }

        /// <summary>
        /// Shift is not tracked because it does not move ordinary keys onto the virtual-key path.
        /// </summary>
        private void UpdateModifierState(string keyName, bool isDown)
        {
            if (keyName is "LeftCtrl" or "RightCtrl" or "LeftControl" or "RightControl")
            {
                ctrlDown = isDown;
            }
            else if (keyName is "LeftAlt" or "RightAlt")
            {
                altDown = isDown;
            }
            else if (keyName is "LWin" or "RWin" or "LeftMeta" or "RightMeta")
            {
                metaDown = isDown;
            }
        }

        /// <summary>
        /// Includes Shift, so pressing Shift alone is forwarded as a key event even though it is
        /// not tracked as a modifier.
        /// </summary>
        private static bool IsModifierKeyName(string keyName)
        {
            switch (keyName)
            {
                case "LeftShift":
                case "RightCtrl":
                case "RightMeta":
                case "RightShift":
                case "LeftCtrl":
                case "RightAlt":
                case "LeftMeta":
                case "LeftControl":
                case "RightControl":
                case "LeftAlt":
                case "LWin":
                case "RWin":
                    return true;
                default:
                    return false;
            }

        }

        /// <summary>
        /// Keys that KeyDown forwards without a held modifier. F1 to F24 are matched by parsing the
        /// rest of the name, so F alone or F25 does not match. Punctuation keys such as OemComma
        /// are absent and reach the remote side as text unless a modifier is held.
        /// </summary>
        private static bool IsSpecialKeyName(string keyName)
        {
            if (IsModifierKeyName(keyName))
            {
                return true;
            }

            if (keyName.StartsWith("F", StringComparison.Ordinal) && int.TryParse(keyName[1..], out int fNumber) && fNumber >= 1 && fNumber <= 24)
            {
                return true;
            }

            switch (keyName)
            {
                case "Enter":
                case "Right":
                case "Pause":
                case "Clear":
                case "Space":
                case "Return":
                case "Escape":
                case "Delete":
                case "Insert":
                case "PageUp":
                case "Scroll":
                case "Back":
                case "Home":
                case "Left":
                case "Down":
                case "Apps":
                case "Help":
                case "Backspace":
                case "Tab":
                case "End":
                case "PageDown":
                case "CapsLock":
                case "Snapshot":
                case "Up":
                case "NumLock":
                case "ScrollLock":
                case "PrintScreen":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Letters map to their uppercase character code (A gives 65) and D0 to D9 to the digit's
        /// code (D5 gives 53). F-keys map to 0x70 plus the number minus 1 (F12 gives 0x7B), and
        /// NumPad0 to NumPad9 to 0x60 plus the digit (NumPad7 gives 0x67). The rest come from the
        /// table; unmapped names return false and are dropped.
        /// </summary>
        private static bool TryGetWindowsVirtualKey(string keyName, out int virtualKey)
        {
            virtualKey = 0;
            if (keyName.Length == 1 && keyName[0] is >= 'A' and <= 'Z')
            {
                virtualKey = keyName[0];
                return true;
            }
            if (keyName.Length == 2 && keyName[0] == 'D' && keyName[1] is >= '0' and <= '9')
            {
                virtualKey = keyName[1];
                return true;
            }
            if (keyName.StartsWith("F", StringComparison.Ordinal) && int.TryParse(keyName[1..], out int fNumber) && fNumber >= 1 && fNumber <= 24)
            {
                virtualKey = 0x70 + fNumber - 1;
                return true;
            }
            // NumPad has six letters, so a length of 7 means exactly one trailing digit.
            if (keyName.StartsWith("NumPad", StringComparison.Ordinal) && keyName.Length == 7 && keyName[6] is >= '0' and <= '9')
            {
                virtualKey = 0x60 + (keyName[6] - '0');
                return true;
            }

            switch (keyName)
            {
                case "Back":
                case "Backspace":
                    virtualKey = 0x08;
                    return true;
                case "Tab":
                    virtualKey = 0x09;
                    return true;
                case "Clear":
                    virtualKey = 0x0C;
                    return true;
                case "Enter":
                case "Return":
                    virtualKey = 0x0D;
                    return true;
                case "Pause":
                    virtualKey = 0x13;
                    return true;
                case "CapsLock":
                    virtualKey = 0x14;
                    return true;
                case "Escape":
                    virtualKey = 0x1B;
                    return true;
                case "Space":
                    virtualKey = 0x20;
                    return true;
                case "PageUp":
                    virtualKey = 0x21;
                    return true;
                case "PageDown":
                    virtualKey = 0x22;
                    return true;
                case "End":
                    virtualKey = 0x23;
                    return true;
                case "Home":
                    virtualKey = 0x24;
                    return true;
                case "Left":
                    virtualKey = 0x25;
                    return true;
                case "Up":
                    virtualKey = 0x26;
                    return true;
                case "Right":
                    virtualKey = 0x27;
                    return true;
                case "Down":
                    virtualKey = 0x28;
                    return true;
                case "Snapshot":
                case "PrintScreen":
                    virtualKey = 0x2C;
                    return true;
                case "Insert":
                    virtualKey = 0x2D;
                    return true;
                case "Delete":
                    virtualKey = 0x2E;
                    return true;
                case "Help":
                    virtualKey = 0x2F;
                    return true;
                case "LWin":
                case "LeftMeta":
                    virtualKey = 0x5B;
                    return true;
                case "RWin":
                case "RightMeta":
                    virtualKey = 0x5C;
                    return true;
                case "Apps":
                    virtualKey = 0x5D;
                    return true;
                case "Multiply":
                    virtualKey = 0x6A;
                    return true;
                case "Add":
                    virtualKey = 0x6B;
                    return true;
                case "Separator":
                    virtualKey = 0x6C;
                    return true;
                case "Subtract":
                    virtualKey = 0x6D;
                    return true;
                case "Decimal":
                    virtualKey = 0x6E;
                    return true;
                case "Divide":
                    virtualKey = 0x6F;
                    return true;
                case "NumLock":
                    virtualKey = 0x90;
                    return true;
                case "Scroll":
                case "ScrollLock":
                    virtualKey = 0x91;
                    return true;
                case "LeftShift":
                    virtualKey = 0xA0;
                    return true;
                case "RightShift":
                    virtualKey = 0xA1;
                    return true;
                case "LeftCtrl":
                case "LeftControl":
                    virtualKey = 0xA2;
                    return true;
                case "RightCtrl":
                case "RightControl":
                    virtualKey = 0xA3;
                    return true;
                case "LeftAlt":
                    virtualKey = 0xA4;
                    return true;
                case "RightAlt":
                    virtualKey = 0xA5;
                    return true;
                case "OemSemicolon":
                    virtualKey = 0xBA;
                    return true;
                case "OemPlus":
                    virtualKey = 0xBB;
                    return true;
                case "OemComma":
                    virtualKey = 0xBC;
                    return true;
                case "OemMinus":
                    virtualKey = 0xBD;
                    return true;
                case "OemPeriod":
                    virtualKey = 0xBE;
                    return true;
                case "OemQuestion":
                    virtualKey = 0xBF;
                    return true;
                case "OemTilde":
                    virtualKey = 0xC0;
                    return true;
                case "OemOpenBrackets":
                    virtualKey = 0xDB;
                    return true;
                case "OemPipe":
                    virtualKey = 0xDC;
                    return true;
                case "OemCloseBrackets":
                    virtualKey = 0xDD;
                    return true;
                case "OemQuotes":
                    virtualKey = 0xDE;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Posted to the UI thread and ignored once the session has ended. The selection falls back
        /// from the reported index to the primary monitor, then to the first entry, and the combo
        /// is shown and enabled only when there is more than one monitor. updatingMonitors makes
        /// the selection handler ignore changes caused by this rebuild.
        /// </summary>
        private void Session_MonitorListReceived(IReadOnlyList<LinuxRemoteMonitorInfo> monitors, byte selected)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (Volatile.Read(ref sessionEnded) != 0)
                {
                    return;
                }

                updatingMonitors = true;
                try
                {
                    List<LinuxMonitorOption> options = monitors.Select(x => new LinuxMonitorOption(x.Index, x.Primary, x.Width, x.Height, x.DeviceName)).ToList();
                    MonitorComboBox.ItemsSource = options;
                    MonitorComboBox.SelectedItem = options.FirstOrDefault(x => x.Index == selected) ?? options.FirstOrDefault(x => x.Primary) ?? options.FirstOrDefault();
                    MonitorComboBox.IsVisible = options.Count > 1;
                    MonitorComboBox.IsEnabled = options.Count > 1;
                }
                finally
                {
                    updatingMonitors = false;
                }
            });
        }

        /// <summary>
        /// Sends a monitor switch for a user selection. The combo is disabled while the request
        /// runs, so requests do not overlap, and is re-enabled only if the session is still live.
        /// </summary>
        private async void MonitorComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            LinuxRemoteSession? currentSession = session;
            if (updatingMonitors || currentSession == null || Volatile.Read(ref sessionEnded) != 0 || MonitorComboBox.SelectedItem is not LinuxMonitorOption option)
            {
                return;
            }

            MonitorComboBox.IsEnabled = false;
            try
            {
                await currentSession.SelectMonitorAsync(option.Index, lifetimeCts.Token);
            }
            catch (OperationCanceledException) when (lifetimeCts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                await LinuxLog.WriteAsync(nameof(MonitorComboBox_SelectionChanged), "Remote monitor change failed: " + ex.Message, true);
            }
            finally
            {
                if (Volatile.Read(ref sessionEnded) == 0)
                {
                    MonitorComboBox.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// The profile id is stored before the session check, so a choice made before connecting is
        /// the one Opened sends.
        /// </summary>
        private async void QualityComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (QualityComboBox.SelectedItem is not LinuxStreamProfileOption profile)
            {
                return;
            }

            selectedStreamProfileId = profile.Id;
            LinuxRemoteSession? currentSession = session;
            if (currentSession == null || Volatile.Read(ref sessionEnded) != 0)
            {
                return;
            }

            QualityComboBox.IsEnabled = false;
            try
            {
                await currentSession.SetStreamProfileAsync(profile.Id, lifetimeCts.Token);
                FrameInfoText.Text = $"Session {currentSession.SessionId} - {currentSession.TransportStatus} - P{profile.Id} {profile.Name}";
            }
            catch (OperationCanceledException) when (lifetimeCts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                await LinuxLog.WriteAsync(nameof(QualityComboBox_SelectionChanged), "Could not change stream profile: " + ex.Message, true);
            }
            finally
            {
                if (Volatile.Read(ref sessionEnded) == 0)
                {
                    QualityComboBox.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Password callback for ConnectAsync: a modal dialog owned by this window. A blank or
        /// whitespace answer and an already cancelled token both give null, and with a cancelled
        /// token no dialog is shown.
        /// </summary>
        private async Task<string?> PromptForRemoteMachinePasswordAsync(LinuxPeerInfo target, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            var dialog = new LinuxRemoteMachinePasswordWindow(target.DisplayName, target.DeviceId);
            string? password = await dialog.ShowDialog<string?>(this);
            return string.IsNullOrWhiteSpace(password) ? null : password;
        }

        /// <summary>
        /// With no session or an ended session the button closes the window. Otherwise it closes
        /// the session, shows the ended state, whose label is Close, and re-enables itself.
        /// </summary>
        private async void DisconnectButton_Click(object? sender, RoutedEventArgs e)
        {
            if (Volatile.Read(ref sessionEnded) != 0 || session == null)
            {
                Close();
                return;
            }

            DisconnectButton.IsEnabled = false;
            DisconnectButton.Content = "Disconnecting...";
            try
            {
                await CloseSessionAsync();
                ShowDisconnectedState("Disconnected by user.");
            }
            finally
            {
                DisconnectButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// No-op outside guest mode; the time is stored atomically and read atomically by the idle
        /// check.
        /// </summary>
        private void TouchGuestActivity()
        {
            if (guestMode)
            {
                Interlocked.Exchange(ref lastGuestActivityMs, Environment.TickCount64);
            }
        }

        /// <summary>
        /// Closes a guest session after 600000 ms (10 minutes) without forwarded input; with a
        /// 5-second tick it closes between 10:00 and about 10:05 after the last activity. The timer
        /// is stopped before any await, so a tick cannot enter again while the close is in
        /// progress.
        /// </summary>
        private async void GuestIdleTimer_Tick(object? sender, EventArgs e)
        {
            if (!guestMode || session == null || Volatile.Read(ref sessionEnded) != 0)
            {
                return;
            }

            long lastActivity = Interlocked.Read(ref lastGuestActivityMs);
            if (lastActivity <= 0 || Environment.TickCount64 - lastActivity < 10 * 60 * 1000)
            {
                return;
            }

            guestIdleTimer.Stop();
            await LinuxLog.WriteAsync(nameof(GuestIdleTimer_Tick), "Guest viewer idle for 10 minutes; closing session.", false);
            await CloseSessionAsync();
            ShowDisconnectedState("Guest session closed after 10 minutes of inactivity.");
        }

        /// <summary>
        /// Switches the UI to the ended state and sets sessionEnded, which stops input forwarding
        /// and render rescheduling; it does not dispose the session.
        /// </summary>
        private void ShowDisconnectedState(string reason)
        {
            guestIdleTimer.Stop();
            Interlocked.Exchange(ref sessionEnded, 1);
            RemoteStatusText.Text = "Disconnected";
            WaitingPanel.IsVisible = true;
            WaitingProgressBar.IsVisible = false;
            WaitingTitleText.Text = "Session ended";
            WaitingDetailsText.Text = reason;
            QualityComboBox.IsEnabled = false;
            MonitorComboBox.IsEnabled = false;
            MonitorComboBox.IsVisible = false;
            ScreenImage.IsHitTestVisible = false;
            DisconnectButton.Content = "Close";
        }

        /// <summary>
        /// Being async void, the handler yields at its first await while the window goes on
        /// closing, and the remaining cleanup runs afterwards. The closing flag makes repeated
        /// Closing events return and tells a connect still in progress to close its result.
        /// </summary>
        private async void LinuxRemoteWindow_Closing(object? sender, WindowClosingEventArgs e)
        {
            if (Interlocked.Exchange(ref closing, 1) != 0)
            {
                return;
            }

            await CloseSessionAsync();
            try
            {
                // Cancels a connect still in progress and any sends still waiting on the token;
                // exceptions here are ignored.
                lifetimeCts.Cancel();
            }
            catch
            {
            }

            currentBitmap?.Dispose();
            currentBitmap = null;
            lifetimeCts.Dispose();
        }

        /// <summary>
        /// Marks the session ended and takes it with an atomic swap, so concurrent callers dispose
        /// it at most once. With no session it cancels the lifetime token instead, which stops a
        /// connect still in progress. Otherwise it releases held keys first, then detaches every
        /// handler before disposing, so no late event reaches the window.
        /// </summary>
        private async Task CloseSessionAsync()
        {
            guestIdleTimer.Stop();
            Interlocked.Exchange(ref sessionEnded, 1);
            LinuxRemoteSession? currentSession = Interlocked.Exchange(ref session, null);
            if (currentSession == null)
            {
                try
                {
                    lifetimeCts.Cancel();
                }
                catch
                {
                }
                return;
            }

            await ReleasePressedRemoteKeysAsync(currentSession);
            currentSession.FrameChanged -= Session_FrameChanged;
            currentSession.ScreenSizeChanged -= Session_ScreenSizeChanged;
            currentSession.StatusChanged -= Session_StatusChanged;
            currentSession.MonitorListReceived -= Session_MonitorListReceived;
            currentSession.Closed -= Session_Closed;
            try
            {
                await currentSession.DisposeAsync();
            }
            catch (Exception ex)
            {
                await LinuxLog.WriteAsync(nameof(CloseSessionAsync), "Remote session close failed: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Combo entry for one remote monitor; Index is shown one-based. Example: index 0, primary,
        /// 1920x1080 displays as Monitor 1 - 1920x1080 (main).
        /// </summary>
        private sealed record LinuxMonitorOption(byte Index, bool Primary, int Width, int Height, string DeviceName)
        {
            public override string ToString() => $"Monitor {Index + 1} - {Width}x{Height}{(Primary ? " (main)" : string.Empty)}";
        }
    }
}
