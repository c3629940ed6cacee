using System.Runtime.InteropServices;
using elmetix;

namespace pl.elmetix.eViewCore;

/// <summary>
/// Hands the native capture library a callback (ordinal #19) through which its log lines reach elog.
/// </summary>
public static class NativeDxLogBridge
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void NativeLogCallback(IntPtr utf8Message);

    // Kept in a static field so the delegate outlives every native call that may use it.
    private static readonly NativeLogCallback Callback = OnNativeLog;
    private static int registered;

    public static bool EnsureRegistered(string from)
    {
        if (Interlocked.Exchange(ref registered, 1) != 0)
            return true;
        try
        {
            DX_SetLogCallback(Callback);
            return true;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException or BadImageFormatException)
        {
            elog.log("NativeDxLogBridge.cs", from, "Native log bridge unavailable: " + ex.Message, false, nameof(EnsureRegistered));
            return false;
        }
    }

    private static void OnNativeLog(IntPtr utf8Message)
    {
        string text = Marshal.PtrToStringUTF8(utf8Message) ?? "";
        elog.log("eViewDX", "native", text, false);
    }

    [DllImport(ScreenCaptureService.DllPath, EntryPoint = "#19", CallingConvention = CallingConvention.StdCall)]
    private static extern void DX_SetLogCallback(NativeLogCallback callback);
}
