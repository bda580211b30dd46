using System.Runtime.InteropServices;
using System.Text;

namespace VelriVio.Launcher.Core.Localization;

/// <summary>
/// The OS's ordered preferred-language list (most-preferred first), resolved through Core Foundation
/// on macOS via raw <see cref="DllImportAttribute"/> P/Invoke. On non-macOS this is empty and the caller
/// falls back to the OS culture.
/// </summary>
public static class OsLanguages
{
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const uint kCFStringEncodingUTF8 = 0x08000100;

    [DllImport(CoreFoundation)]
    private static extern nint CFLocaleCopyPreferredLanguages();
    [DllImport(CoreFoundation)]
    private static extern nint CFArrayGetCount(nint array);
    [DllImport(CoreFoundation)]
    private static extern nint CFArrayGetValueAtIndex(nint array, nint index);
    [DllImport(CoreFoundation)]
    private static extern nuint CFGetTypeID(nint cf);
    [DllImport(CoreFoundation)]
    private static extern nuint CFStringGetTypeID();
    [DllImport(CoreFoundation)]
    private static extern nint CFStringGetLength(nint str);
    [DllImport(CoreFoundation)]
    private static extern nint CFStringGetMaximumSizeForEncoding(nint length, uint encoding);
    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CFStringGetCString(nint str, byte[] buffer, nint size, uint encoding);
    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint cf);

    /// <summary>The OS's ordered preferred-language tags, most-preferred first. Empty when unavailable.</summary>
    public static IReadOnlyList<string> Preferred()
        => OperatingSystem.IsMacOS() ? MacPreferred() : Array.Empty<string>();

    // CFLocaleCopyPreferredLanguages OWNS its CFArray (Copy rule): it must be released, and each returned
    // CFString is BORROWED from it — never released individually.
    private static unsafe IReadOnlyList<string> MacPreferred()
    {
        try
        {
            var array = CFLocaleCopyPreferredLanguages();
            if (array == nint.Zero)
                return Array.Empty<string>();
            try
            {
                List<string> tags = new();
                nuint stringType = CFStringGetTypeID();
                // Preference lists are short; the walk is capped at 32 entries.
                for (nint count = CFArrayGetCount(array), i = 0; i < count && i < 32; i++)
                {
                    var value = CFArrayGetValueAtIndex(array, i);
                    // The type check keeps non-string entries away from the CFString calls below.
                    if (value == nint.Zero || CFGetTypeID(value) != stringType)
                        continue;
                    // Locale identifiers are short.
                    var need = CFStringGetMaximumSizeForEncoding(CFStringGetLength(value),
                                   kCFStringEncodingUTF8) + 1;
                    // The +1 leaves room for the terminating NUL; an empty string gives 1 and is
                    // skipped, as is anything needing more than 256 bytes.
                    if (need <= 1 || need > 256)
                        continue;
                    var buffer = new byte[need];
                    if (!CFStringGetCString(value, buffer, need, kCFStringEncodingUTF8))
                        continue;
                    // Decode only up to the first NUL, since the buffer is sized for the worst
                    // case; with no NUL the whole buffer is used.
                    var nul = Array.IndexOf(buffer, (byte)0);
                    var tag = Encoding.UTF8.GetString(buffer, 0, nul < 0 ? buffer.Length : nul);
                    if (!string.IsNullOrWhiteSpace(tag))
                        tags.Add(tag);
                }
                return tags;
            }
            finally
            {
                // Released in finally, also when a call throws; the tags were already copied into
                // managed strings, so nothing borrowed outlives the array.
                CFRelease(array);
            }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException
            or MarshalDirectiveException or BadImageFormatException)
        {
            // Only library-load and marshalling failures are swallowed; any other exception
            // propagates.
            return Array.Empty<string>();
        }
    }
}
