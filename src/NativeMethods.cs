/*
 * Declares the two kernel32 calls that make symbolic and hard links, and a class laid out like
 * Win32 SECURITY_ATTRIBUTES for the hard-link call.
 */
using System.Runtime.InteropServices;


namespace PluginDTE.SymLink
{
    internal static class NativeMethods
    {
        // Both return false on failure; SetLastError keeps the error for new Win32Exception().
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, uint dwFlags);

        /// <summary>
        /// CreateHardLink returns a four-byte BOOL, which is bool's default marshalling, so it
        /// needs no I1 like CreateSymbolicLink's one-byte result.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, SecurityAttributes lpSecurityAttributes);
    }

    /// <summary>
    /// Being a class, it is passed by pointer, so null gives default security.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class SecurityAttributes
    {
        public int Length;
        public System.IntPtr SecurityDescriptor;
        public bool InheritHandle;
    }
}
