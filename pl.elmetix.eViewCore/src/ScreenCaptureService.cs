/*
 * Wraps a native screen-capture library called through P/Invoke and turns its output into byte
 * arrays tagged with a ScreenCapturePacketKind. Every native call goes through one static lock, so
 * a capture call and the size-and-copy reads of its result cannot interleave with another thread's
 * calls. CaptureStreamingPacket is the main entry. It initializes lazily, attaches to the input
 * desktop, then tries capture methods in a fixed order chosen by the use* flags and a
 * secure-desktop check. The outcome is left in the last-capture data, LastPacketKind and
 * LastError. SelectOutputDevice, ResetNative and Dispose clear _initialized, so the next capture
 * runs DX_Init again.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using elmetix;
namespace pl.elmetix.eViewCore;

public sealed class ScreenCaptureService : IDisposable
{
    private static readonly string elogPrefix = "ScreenCaptureService.cs";
    public const string DllPath = "eViewDX.dll";
    public static string DllFullPath => Path.Combine(AppContext.BaseDirectory, DllPath);
    private bool _initialized = false;
    private byte[] _lastCaptureData = Array.Empty<byte>();
    private ScreenCapturePacketKind _lastPacketKind = ScreenCapturePacketKind.None;
    private string _lastError = string.Empty;

    /// <summary>
    /// Static, so one lock is shared by all instances; each DX_* call in this class is made while
    /// holding it.
    /// </summary>
    private static readonly Lock NativeCaptureLock = new();
    /// <summary>
    /// Written with Volatile so LastNativeCopyTicks and LastNativeCopyBytes can be read from other
    /// threads without taking the lock. The value is in Stopwatch timestamp units, not TimeSpan
    /// ticks.
    /// </summary>
    private static long _nativeCopyTicks;
    private static int _nativeCopyBytes;
    /// <summary>
    /// Incremented each time CaptureStreamingPacket sees a secure desktop. It is reset only by an
    /// EcoDX success, SelectOutputDevice or ResetNative, and is used only in the log line.
    /// </summary>
    private int _secureDesktopFailCount = 0;
    /// <summary>
    /// Static latch set to 1 the first time the JPEG entry point is missing. After that,
    /// CaptureDxFullJpeg returns false at once for every instance.
    /// </summary>
    private static int _nativeJpegApiUnavailable;

    public static long LastNativeCopyTicks => Volatile.Read(ref _nativeCopyTicks);
    public static int LastNativeCopyBytes => Volatile.Read(ref _nativeCopyBytes);

    /// <summary>
    /// Called at the start of each capture, so a call that never copies reports 0 instead of the
    /// previous copy's numbers.
    /// </summary>
    private static void ResetNativeCopyMetrics()
    {
        Volatile.Write(ref _nativeCopyTicks, 0);
        Volatile.Write(ref _nativeCopyBytes, 0);
    }

    private static void RecordNativeCopyMetrics(long startedTicks, int copiedBytes)
    {
        Volatile.Write(ref _nativeCopyTicks, Stopwatch.GetTimestamp() - startedTicks);
        // A negative copy result is recorded as 0 bytes.
        Volatile.Write(ref _nativeCopyBytes, Math.Max(0, copiedBytes));
    }

    public ScreenCapturePacketKind LastPacketKind => _lastPacketKind;
    public string LastError => _lastError;

    public bool SelectOutputDevice(string deviceName, [CallerMemberName] string from = "")
    {
        // A blank name or a missing DLL returns false without setting LastError or logging.
        if (string.IsNullOrWhiteSpace(deviceName) || !File.Exists(DllFullPath))
            return false;
        try
        {
            using var _ = NativeCaptureLock.EnterScope();
            // On success the capture state is cleared and _initialized is set false without
            // calling DX_Shutdown, so the next capture re-runs DX_Init.
            if (!DX_SelectOutputDevice(deviceName))
            {
                _lastError = GetNativeErrorOrDefault("Display selection failed");
                return false;
            }
            _initialized = false;
            _secureDesktopFailCount = 0;
            _lastCaptureData = Array.Empty<byte>();
            _lastPacketKind = ScreenCapturePacketKind.None;
            _lastError = string.Empty;
            return true;
        }
        catch (EntryPointNotFoundException)
        {
            _lastError = "The installed eViewDX.dll does not support monitor switching";
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
        }
        elog.log(elogPrefix, from, "SelectOutputDevice failed: " + _lastError, false, "SelectOutputDevice");
        return false;
    }

    /// <summary>
    /// Returns at once when already initialized. The file check runs first, so a missing DLL
    /// produces a readable LastError instead of a load exception from the first P/Invoke call.
    /// </summary>
    public bool Initialize([CallerMemberName] string from = "")
    {
        if (_initialized)
            return true;
        if (!File.Exists(DllFullPath))
        {
            _lastPacketKind = ScreenCapturePacketKind.Error;
            _lastError = "Missing native dll: " + DllFullPath;
            elog.log(elogPrefix, from, "DX_Init skipped: " + _lastError, false, "Initialize");
            return false;
        }

        NativeDxLogBridge.EnsureRegistered(nameof(Initialize));
        try
        {
            using (NativeCaptureLock.EnterScope())
                _initialized = DX_Init();
            if (!_initialized)
            {
                _lastPacketKind = ScreenCapturePacketKind.Error;
                _lastError = GetNativeErrorOrDefault("DX_Init returned false");
                elog.log(elogPrefix, from, "DX_Init failed: " + _lastError, false, "Initialize");
                return false;
            }
            _lastError = string.Empty;
            elog.log(elogPrefix, from, "DX_Init OK", false, "Initialize");
            return true;
        }
        catch (Exception ex)
        {
            _initialized = false;
            _lastPacketKind = ScreenCapturePacketKind.Error;
            _lastError = ex.GetType().Name + ": " + ex.Message;
            elog.log(elogPrefix, from, "DX_Init exception: " + _lastError, false, "Initialize");
            return false;
        }
    }

    /// <summary>
    /// Shutdown exceptions are swallowed, so the fields below are always cleared. Unlike Dispose,
    /// it also resets the kind, the fail count and LastError.
    /// </summary>
    public void ResetNative([CallerMemberName] string from = "")
    {
        try
        {
            if (_initialized)
            {
                using (NativeCaptureLock.EnterScope())
                    DX_Shutdown();
            }
        }
        catch
        {
        }
        _initialized = false;
        _secureDesktopFailCount = 0;
        _lastCaptureData = Array.Empty<byte>();
        _lastPacketKind = ScreenCapturePacketKind.None;
        _lastError = "Native capture reset requested";
        elog.log(elogPrefix, from, _lastError, false, "ResetNative");
    }

    public bool CaptureStreamingPacket([CallerMemberName] string from = "")
    {
        // Clearing data, kind and error first means a failed call never returns the previous
        // frame.
        ResetNativeCopyMetrics();
        _lastCaptureData = Array.Empty<byte>();
        _lastPacketKind = ScreenCapturePacketKind.None;
        _lastError = string.Empty;

        // ─── 1. INITIALIZE DX (ALE NIE SIĘ PODDAJEMY) ───
        if (!EnsureInitialized(from))
        {
            // Saved because each fallback below overwrites _lastError.
            string initError = _lastError;
            elog.log(elogPrefix, from, "DX init failed, trying non-DX fallback: " + initError, false, "CaptureStreamingPacket");
            // For example, if init fails and useGDI is false, Magnification is tried next (if
            // enabled), and the secure capture is always tried last.
            if (useGDI && TryCaptureGdi(from)) return true;
            if (useMagnification && TryCaptureMagnification(from)) return true;
            if (TryCaptureSecure(from)) return true;
            // The fallbacks set an error but not a kind, so a failure is marked Error here.
            if (_lastPacketKind == ScreenCapturePacketKind.None)
                _lastPacketKind = ScreenCapturePacketKind.Error;
            if (string.IsNullOrWhiteSpace(_lastError))
                _lastError = string.IsNullOrWhiteSpace(initError) ? "EnsureInitialized failed" : initError;
            return false;
        }

        // ─── 2. ZAWSZE ATTACHUJ DO AKTUALNEGO DESKTOPU ───
        try
        {
            // A false return or an exception from the attach is only logged; capture continues
            // either way.
            using (NativeCaptureLock.EnterScope())
            if (!DX_AttachToInputDesktop())
                elog.log(elogPrefix, from, "DX_AttachToInputDesktop returned false", false, "CaptureStreamingPacket");
        }
        catch (Exception ex)
        {
            elog.log(elogPrefix, from, "DX_AttachToInputDesktop exception: " + ex.Message, false, "CaptureStreamingPacket");
        }

        // ─── 3. ECO DX ───
        if (useEcoDX && TryCaptureEcoDx()) return true;

        // ─── 4. SECURE/SWITCH USER DETECTION ───
        bool isSecure = false;
        // An exception is treated as not secure.
        try { using (NativeCaptureLock.EnterScope()) isSecure = DX_IsSecureDesktop(); } catch { }

        // On a secure desktop, Magnification, GDI and secure capture are tried regardless of the
        // use* flags. If all of them fail, control falls through to the normal chain, so GDI and
        // Magnification can each be attempted twice in one call.
        if (isSecure)
        {
            _secureDesktopFailCount++;
            elog.log(elogPrefix, from, $"Secure/SwitchUser mode detected (fail count: {_secureDesktopFailCount})", false, "CaptureStreamingPacket");

            if (TryCaptureMagnification(from)) return true;
            if (TryCaptureGdi(from)) return true;
            if (TryCaptureSecure(from)) return true;
        }

        // ─── 5. NORMALNE: Primary DX → GDI → Magnification ───
        if (useDX && TryCaptureDxFull(from)) return true;
        if (useGDI && TryCaptureGdi(from)) return true;
        if (useMagnification && TryCaptureMagnification(from)) return true;

        // Replaces whatever message the last attempt left with the native error, or the fixed text
        // if there is none.
        _lastPacketKind = ScreenCapturePacketKind.Error;
        _lastError = GetNativeErrorOrDefault("All capture methods failed");
        return false;
    }

    /// <summary>
    /// A successful native call counts as success even when the eco buffer copies out empty; the
    /// kind is then DxFullFrame and the data is empty. Exceptions are swallowed without setting
    /// LastError.
    /// </summary>
    private bool TryCaptureEcoDx()
    {
        try
        {
            using (NativeCaptureLock.EnterScope())
            if (DX_CaptureEcoDxToMemory())
            {
                _lastCaptureData = GetLastEcoDxDataNoLock();
                _lastPacketKind = _lastCaptureData.Length != 0
                    ? ScreenCapturePacketKind.EcoDxFrame
                    : ScreenCapturePacketKind.DxFullFrame;
                _secureDesktopFailCount = 0;
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// The same pattern is used by TryCaptureGdi, TryCaptureSecure and TryCaptureDxFull. They
    /// succeed only when the native call returns true and the copied frame is non-empty. On failure
    /// they set LastError but leave the kind unchanged for the caller to set.
    /// </summary>
    private bool TryCaptureMagnification([CallerMemberName] string from = "")
    {
        try
        {
            using (NativeCaptureLock.EnterScope())
            if (DX_CaptureToMemoryMagnification())
            {
                _lastCaptureData = GetLastFrameDataNoLock();
                if (_lastCaptureData.Length > 0)
                {
                    _lastPacketKind = ScreenCapturePacketKind.MagnificationFullFrame;
                    _lastError = string.Empty;
                    return true;
                }
                _lastError = "Magnification capture returned empty frame";
                elog.log(elogPrefix, from, _lastError, false, "TryCaptureMagnification");
            }
            else
            {
                _lastError = GetNativeErrorOrDefault("Magnification capture failed");
            }
        }
        catch (Exception ex)
        {
            _lastError = ex.GetType().Name + ": " + ex.Message;
        }
        return false;
    }

    private bool TryCaptureGdi([CallerMemberName] string from = "")
    {
        try
        {
            using (NativeCaptureLock.EnterScope())
            if (DX_CaptureToMemoryGdi())
            {
                _lastCaptureData = GetLastFrameDataNoLock();
                if (_lastCaptureData.Length > 0)
                {
                    _lastPacketKind = ScreenCapturePacketKind.GdiFullFrame;
                    _lastError = string.Empty;
                    return true;
                }
                _lastError = "GDI capture returned empty frame";
                elog.log(elogPrefix, from, _lastError, false, "TryCaptureGdi");
            }
            else
            {
                _lastError = GetNativeErrorOrDefault("GDI capture failed");
            }
        }
        catch (Exception ex)
        {
            _lastError = ex.GetType().Name + ": " + ex.Message;
        }
        return false;
    }

    private bool TryCaptureSecure([CallerMemberName] string from = "")
    {
        try
        {
            using (NativeCaptureLock.EnterScope())
            if (DX_CaptureSecureDesktopToMemory())
            {
                _lastCaptureData = GetLastFrameDataNoLock();
                if (_lastCaptureData.Length > 0)
                {
                    // Frames over 10000 bytes are tagged SecureFullFrame and smaller ones
                    // DxFullFrame. For example, an 8000-byte frame becomes DxFullFrame.
                    _lastPacketKind = _lastCaptureData.Length > 10000
                        ? ScreenCapturePacketKind.SecureFullFrame
                        : ScreenCapturePacketKind.DxFullFrame;
                    _lastError = string.Empty;
                    return true;
                }
                _lastError = "Secure capture returned empty frame";
                elog.log(elogPrefix, from, _lastError, false, "TryCaptureSecure");
            }
            else
            {
                _lastError = GetNativeErrorOrDefault("Secure capture failed");
            }
        }
        catch (Exception ex)
        {
            _lastError = ex.GetType().Name + ": " + ex.Message;
        }
        return false;
    }

    /// <summary>
    /// Unlike CaptureStreamingPacket, it does not clear the last data or kind first, so a false
    /// return leaves the previous values in place.
    /// </summary>
    public bool CaptureDxFullJpeg(int jpegQuality, [CallerMemberName] string from = "")
    {
        ResetNativeCopyMetrics();
        if (Volatile.Read(ref _nativeJpegApiUnavailable) != 0)
            return false;
        if (!EnsureInitialized(from))
            return false;
        try
        {
            try { using (NativeCaptureLock.EnterScope()) DX_AttachToInputDesktop(); } catch { }

            // For example, 2 becomes 5 and 100 becomes 95.
            jpegQuality = Math.Clamp(jpegQuality, 5, 95);
            // Capture and copy share one lock scope, so another thread cannot replace the native
            // frame between them.
            using (NativeCaptureLock.EnterScope())
            {
                if (!DX_CaptureToMemoryJpeg(jpegQuality))
                {
                    _lastError = GetNativeErrorOrDefault("Native JPEG DX capture failed");
                    return false;
                }

                _lastCaptureData = GetLastFrameDataNoLock();
                if (_lastCaptureData.Length == 0)
                {
                    _lastError = "Native JPEG DX capture returned empty frame";
                    return false;
                }

                _lastPacketKind = ScreenCapturePacketKind.DxFullFrame;
                _lastError = string.Empty;
                return true;
            }
        }
        catch (EntryPointNotFoundException)
        {
            // Interlocked.Exchange lets only the first thread that hits the missing entry point
            // write the log line. LastError is not set on this path.
            if (Interlocked.Exchange(ref _nativeJpegApiUnavailable, 1) == 0)
                elog.log(elogPrefix, from, "eViewDX ordinal #20 is unavailable; using legacy full-frame path", false, "CaptureDxFullJpeg");
            return false;
        }
        catch (Exception ex)
        {
            _lastError = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    private bool TryCaptureDxFull([CallerMemberName] string from = "")
    {
        try
        {
            using (NativeCaptureLock.EnterScope())
            if (DX_CaptureToMemory())
            {
                _lastCaptureData = GetLastFrameDataNoLock();
                if (_lastCaptureData.Length > 0)
                {
                    _lastPacketKind = ScreenCapturePacketKind.DxFullFrame;
                    _lastError = string.Empty;
                    return true;
                }
                _lastError = "DX full capture returned empty frame";
                elog.log(elogPrefix, from, _lastError, false, "TryCaptureDxFull");
            }
            else
            {
                _lastError = GetNativeErrorOrDefault("DX full capture failed");
            }
        }
        catch (Exception ex)
        {
            _lastError = ex.GetType().Name + ": " + ex.Message;
        }
        return false;
    }

    /// <summary>
    /// Returns the stored array itself without copying it.
    /// </summary>
    public byte[] GetLastCaptureData()
    {
        return _lastCaptureData;
    }

    /// <summary>
    /// These static helpers each take the lock on their own. A size read followed by a separate
    /// copy call therefore spans two lock scopes.
    /// </summary>
    public static int GetLastFrameSize()
    {
        using (NativeCaptureLock.EnterScope())
            return DX_GetLastFrameSize();
    }

    public static int GetLastEcoDxSize()
    {
        using (NativeCaptureLock.EnterScope())
            return DX_GetLastEcoDxSize();
    }

    /// <summary>
    /// buffer must be non-null, since its Length is read before the call.
    /// </summary>
    public static int CopyLastFrameData(byte[] buffer)
    {
        using (NativeCaptureLock.EnterScope())
            return DX_CopyLastFrameData(buffer, buffer.Length);
    }

    public static int CopyLastEcoDxData(byte[] buffer)
    {
        using (NativeCaptureLock.EnterScope())
            return DX_CopyLastEcoDxData(buffer, buffer.Length);
    }

    public static byte[] GetLastFrameData()
    {
        using (NativeCaptureLock.EnterScope())
            return GetLastFrameDataNoLock();
    }

    public static byte[] GetLastEcoDxData()
    {
        using (NativeCaptureLock.EnterScope())
            return GetLastEcoDxDataNoLock();
    }

    /// <summary>
    /// The caller must already hold NativeCaptureLock. It allocates the reported size, then trims
    /// to what was copied. For example, size 5000 and copied 4800 give a 4800-byte array; copied ≤
    /// 0 gives an empty array.
    /// </summary>
    private static byte[] GetLastFrameDataNoLock()
    {
        int size = DX_GetLastFrameSize();
        if (size <= 0)
            return Array.Empty<byte>();

        byte[] buffer = new byte[size];
        long startedTicks = Stopwatch.GetTimestamp();
        int copied = DX_CopyLastFrameData(buffer, buffer.Length);
        RecordNativeCopyMetrics(startedTicks, copied);
        if (copied <= 0)
            return Array.Empty<byte>();
        if (copied != size)
            Array.Resize(ref buffer, copied);
        return buffer;
    }

    /// <summary>
    /// This is the eco-buffer twin of GetLastFrameDataNoLock, with the same lock precondition and
    /// trimming.
    /// </summary>
    private static byte[] GetLastEcoDxDataNoLock()
    {
        int size = DX_GetLastEcoDxSize();
        if (size <= 0)
            return Array.Empty<byte>();

        byte[] buffer = new byte[size];
        long startedTicks = Stopwatch.GetTimestamp();
        int copied = DX_CopyLastEcoDxData(buffer, buffer.Length);
        RecordNativeCopyMetrics(startedTicks, copied);
        if (copied <= 0)
            return Array.Empty<byte>();
        if (copied != size)
            Array.Resize(ref buffer, copied);
        return buffer;
    }

    public bool IsInitialized => _initialized;

    /// <summary>
    /// Exceptions from shutdown are swallowed. Only _initialized and the data are reset; the kind
    /// and LastError are kept.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (_initialized)
            {
                using (NativeCaptureLock.EnterScope())
                    DX_Shutdown();
            }
        }
        catch
        {
        }
        _initialized = false;
        _lastCaptureData = Array.Empty<byte>();
    }

    /// <summary>
    /// These flags are read on each CaptureStreamingPacket call. The secure-desktop branch and the
    /// init-failure secure capture do not consult them.
    /// </summary>
    public bool useEcoDX = true;
    public bool useDX = true;
    public bool useGDI = true;
    public bool useMagnification = true;

    private bool EnsureInitialized([CallerMemberName] string from = "")
    {
        if (_initialized)
            return true;
        return Initialize(from);
    }

    /// <summary>
    /// Reads the native error text as UTF-8 first and falls back to ANSI. Any exception, including
    /// a missing entry point, returns the fallback text.
    /// </summary>
    private static string GetNativeErrorOrDefault(string fallback)
    {
        try
        {
            IntPtr ptr = DX_GetLastError();
            if (ptr != IntPtr.Zero)
            {
                string? s = Marshal.PtrToStringUTF8(ptr);
                if (!string.IsNullOrWhiteSpace(s))
                    return s;

                s = Marshal.PtrToStringAnsi(ptr);
                if (!string.IsNullOrWhiteSpace(s))
                    return s;
            }
        }
        catch
        {
        }
        return fallback;
    }

    // ─── P/INVOKE ───
    [DllImport(DllPath, EntryPoint = "#1", CallingConvention = CallingConvention.StdCall)]
    private static extern bool DX_Init();

    /// <summary>
    /// Imports are bound by ordinal. A missing ordinal raises EntryPointNotFoundException at the
    /// first call, which SelectOutputDevice and CaptureDxFullJpeg catch.
    /// </summary>
    [DllImport(DllPath, EntryPoint = "#2", CallingConvention = CallingConvention.StdCall)]
    private static extern void DX_Shutdown();

    [DllImport(DllPath, EntryPoint = "#7", CallingConvention = CallingConvention.StdCall)]
    private static extern bool DX_CaptureEcoDxToMemory();

    [DllImport(DllPath, EntryPoint = "#4", CallingConvention = CallingConvention.StdCall)]
    private static extern bool DX_CaptureToMemory();

    [DllImport(DllPath, EntryPoint = "#14", CallingConvention = CallingConvention.StdCall)]
    private static extern bool DX_CaptureToMemoryGdi();

    [DllImport(DllPath, EntryPoint = "#13", CallingConvention = CallingConvention.StdCall)]
    private static extern bool DX_CaptureToMemoryMagnification();

    [DllImport(DllPath, EntryPoint = "#17", CallingConvention = CallingConvention.StdCall)]
    private static extern bool DX_CaptureSecureDesktopToMemory();

    [DllImport(DllPath, EntryPoint = "#5", CallingConvention = CallingConvention.StdCall)]
    private static extern int DX_GetLastFrameSize();

    [DllImport(DllPath, EntryPoint = "#6", CallingConvention = CallingConvention.StdCall)]
    private static extern int DX_CopyLastFrameData(byte[] buffer, int bufferSize);

    [DllImport(DllPath, EntryPoint = "#8", CallingConvention = CallingConvention.StdCall)]
    private static extern int DX_GetLastEcoDxSize();

    [DllImport(DllPath, EntryPoint = "#9", CallingConvention = CallingConvention.StdCall)]
    private static extern int DX_CopyLastEcoDxData(byte[] buffer, int bufferSize);

    [DllImport(DllPath, EntryPoint = "#15", CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr DX_GetLastError();

    [DllImport(DllPath, EntryPoint = "#16", CallingConvention = CallingConvention.StdCall)]
    private static extern bool DX_IsSecureDesktop();

    [DllImport(DllPath, EntryPoint = "#18", CallingConvention = CallingConvention.StdCall)]
    private static extern bool DX_AttachToInputDesktop();

    [DllImport(DllPath, EntryPoint = "#20", CallingConvention = CallingConvention.StdCall)]
    private static extern bool DX_CaptureToMemoryJpeg(int quality);

    /// <summary>
    /// Unlike the other bool imports, which use the default 4-byte Win32 BOOL, this return is
    /// marshaled as a one-byte value. The name is passed as a UTF-16 pointer.
    /// </summary>
    [DllImport(DllPath, EntryPoint = "#21", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool DX_SelectOutputDevice([MarshalAs(UnmanagedType.LPWStr)] string deviceName);
}
