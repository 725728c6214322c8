/*
 * Replaces the discretionary ACL of the current process with a protected ACL built from an SDDL
 * string, so inherited entries are dropped and other callers get only the rights the string
 * grants. Any failing step throws InvalidOperationException, and the descriptor memory is always
 * released with LocalFree.
 */
using System.Runtime.InteropServices;

namespace KorhanLauncher;

internal static class ProcessAccess
{
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
        string text, uint revision, out IntPtr descriptor, out uint size);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetSecurityDescriptorDacl(IntPtr descriptor, out bool present, out IntPtr acl, out bool defaulted);
    [DllImport("advapi32.dll")]
    private static extern uint SetSecurityInfo(IntPtr handle, int kind, uint information,
        IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl);
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr value);

    public static void Restrict()
    {
        const uint denied = 0x000C22FAu;
        const uint granted = 0x0013DD05u;
        // The deny entry for Everyone (WD) comes first, so it is checked before the Everyone allow
        // entry. The OW entry sets what the process owner receives.
        string sddl = $"D:P(D;;0x{denied:x8};;;WD)(A;;0x00020000;;;OW)(A;;0x{granted:x8};;;WD)";
        if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
                sddl, 1, out var descriptor, out _))
            throw new InvalidOperationException("PROCESS_ACCESS_POLICY");
        try
        {
            // The ACL pointer refers to memory inside the descriptor, so it must be used before
            // LocalFree runs in the finally.
            if (!GetSecurityDescriptorDacl(descriptor, out bool present, out var acl, out _) || !present)
                throw new InvalidOperationException("PROCESS_ACCESS_POLICY");
            if (SetSecurityInfo(GetCurrentProcess(), 6, 0x00000004u | 0x80000000u,
                    IntPtr.Zero, IntPtr.Zero, acl, IntPtr.Zero) != 0)
                throw new InvalidOperationException("PROCESS_ACCESS_POLICY");
        }
        finally { LocalFree(descriptor); }
    }
}
