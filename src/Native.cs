/*
 * Declares the native core's C entry points and decodes the JSON strings they return. The static
 * constructor routes every load of korhan_secure_core to NativeCore.Load, so the first call to any
 * extern unpacks and verifies the bundled library. Most entry points take config and state as
 * UTF-8 strings and return a pointer to a UTF-8 JSON reply, which callers pass to Read. Read frees
 * the pointer with k2_free_string, so each returned pointer must go through Read exactly once.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace KorhanLauncher;

internal static class Native
{
    private const string Dll = "korhan_secure_core";
    /// <summary>
    /// The resolver is registered in the static constructor, so it is in place before any extern of
    /// this class is bound. Returning IntPtr.Zero for any other library name leaves that lookup to
    /// the runtime's default search.
    /// </summary>
    static Native() => NativeLibrary.SetDllImportResolver(typeof(Native).Assembly,
        (name, assembly, path) => name == Dll ? NativeCore.Load() : IntPtr.Zero);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr k2_public_links([MarshalAs(UnmanagedType.LPUTF8Str)] string config);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr k2_maintenance_status([MarshalAs(UnmanagedType.LPUTF8Str)] string config);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr k2_verify_launcher([MarshalAs(UnmanagedType.LPUTF8Str)] string config, [MarshalAs(UnmanagedType.LPUTF8Str)] string state);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr k2_prepare_game_launch([MarshalAs(UnmanagedType.LPUTF8Str)] string config, [MarshalAs(UnmanagedType.LPUTF8Str)] string state);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr k2_launcher_update_required([MarshalAs(UnmanagedType.LPUTF8Str)] string config, [MarshalAs(UnmanagedType.LPUTF8Str)] string state);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr k2_prepare_guarded_tool([MarshalAs(UnmanagedType.LPUTF8Str)] string config, [MarshalAs(UnmanagedType.LPUTF8Str)] string state, uint kind);
    /// <summary>
    /// The void and ulong entry points return no JSON string, so their results are never passed to
    /// Read.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void k2_release_game_launch(ulong id);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr k2_update([MarshalAs(UnmanagedType.LPUTF8Str)] string config, [MarshalAs(UnmanagedType.LPUTF8Str)] string state, int repair);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr k2_prune_install([MarshalAs(UnmanagedType.LPUTF8Str)] string state);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr k2_update_status();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr k2_release_info([MarshalAs(UnmanagedType.LPUTF8Str)] string config, [MarshalAs(UnmanagedType.LPUTF8Str)] string state);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void k2_update_cancel();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern ulong k2_hold_release([MarshalAs(UnmanagedType.LPUTF8Str)] string state);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void k2_release_hold(ulong id);
    /// <summary>
    /// Frees strings allocated by the core. Read always calls it, so a pointer must not be freed
    /// again after Read has handled it.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void k2_free_string(IntPtr p);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr k2_login([MarshalAs(UnmanagedType.LPUTF8Str)] string config, [MarshalAs(UnmanagedType.LPUTF8Str)] string state, [MarshalAs(UnmanagedType.LPUTF8Str)] string user, [MarshalAs(UnmanagedType.LPUTF8Str)] string password);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr k2_export_session();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr k2_diagnostics_pending([MarshalAs(UnmanagedType.LPUTF8Str)] string state);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr k2_diagnostics_exit([MarshalAs(UnmanagedType.LPUTF8Str)] string state, uint pid, int code);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr k2_diagnostics_discard([MarshalAs(UnmanagedType.LPUTF8Str)] string state, [MarshalAs(UnmanagedType.LPUTF8Str)] string id);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr k2_diagnostics_manual([MarshalAs(UnmanagedType.LPUTF8Str)] string state);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr k2_diagnostics_submit([MarshalAs(UnmanagedType.LPUTF8Str)] string config, [MarshalAs(UnmanagedType.LPUTF8Str)] string state, [MarshalAs(UnmanagedType.LPUTF8Str)] string id, [MarshalAs(UnmanagedType.LPUTF8Str)] string description);

    /// <summary>
    /// With envelope true, the reply must have the shape {ok, error, data}: when ok is false this
    /// throws IOException carrying the error text, and otherwise it returns data. For example,
    /// {"ok":true,"data":{"x":1}} yields {"x":1}. With envelope false, the whole root is returned.
    /// </summary>
    internal static JsonElement Read(IntPtr p, bool envelope = true)
    {
        // A null reply throws before the try, so k2_free_string is never called with zero.
        if (p == IntPtr.Zero) throw new IOException("CORE_RESPONSE_INVALID");
        try
        {
            using var doc = JsonDocument.Parse(Marshal.PtrToStringUTF8(p)!);
            var root = doc.RootElement;
            // Clone copies the element out of the document, which is disposed when this block
            // ends; returning the element itself would leave the caller holding a piece of a
            // disposed document.
            if (!envelope) return root.Clone();
            // A missing ok, error or data property makes GetProperty throw KeyNotFoundException
            // rather than IOException, but the finally still frees the string.
            if (!root.GetProperty("ok").GetBoolean())
                throw new IOException(root.GetProperty("error").GetString());
            return root.GetProperty("data").Clone();
        }
        finally { k2_free_string(p); }
    }
}
