/*
 * Checks the browser installer's Authenticode signature through WinVerifyTrust, then requires the
 * signing certificate's simple name to equal a fixed publisher name. Verify allocates an unmanaged
 * path string and a file-info block and opens a verification state. In finally it closes that
 * state and frees both allocations. Any rejection throws IOException, which Run counts as a
 * failure.
 */
using System; using System.IO; using System.Runtime.InteropServices; using System.Security.Cryptography.X509Certificates;
namespace LanteDor.YandexWrapper {
    internal static class Signature {
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref Trust trust);
        private struct FileInfo { public uint Size; public IntPtr Path; public IntPtr Handle; public IntPtr Subject; }
        /// <summary>
        /// Field order and types mirror the native structures that WinVerifyTrust reads, and each
        /// Size field is set from Marshal.SizeOf so the callee can tell their layout.
        /// </summary>
        private struct Trust { public uint Size; public IntPtr Policy; public IntPtr Sip; public uint UI; public uint Revocation; public uint Choice; public IntPtr Data; public uint StateAction; public IntPtr State; public IntPtr Url; public uint Flags; public uint Context; public IntPtr Signature; }
        internal static void Verify(string path) {
            Guid action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            // Both allocations are released in finally even when verification throws; the close
            // call is made only if the first call left a State handle.
            IntPtr pathString = Marshal.StringToCoTaskMemUni(path); IntPtr data = IntPtr.Zero;
            // UI 2 suppresses any dialog. Choice 1 says Data points to a file-info block.
            // StateAction 1 opens a state that the finally block closes with 2.
            Trust trust = new Trust { Size = (uint)Marshal.SizeOf<Trust>(), UI = 2, Choice = 1, StateAction = 1 };
            try { FileInfo file = new FileInfo { Size = (uint)Marshal.SizeOf<FileInfo>(), Path = pathString }; data = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>()); Marshal.StructureToPtr(file, data, false); trust.Data = data;
                // Any nonzero result is a rejection and is reported as eight hex digits.
                int result = WinVerifyTrust(new IntPtr(-1), ref action, ref trust); if (result != 0) throw new IOException("Windows не подтвердила подпись установщика: 0x" + result.ToString("X8"));
                // The publisher check reads the signing certificate's simple name, which must be the publisher's whole name.
                using (X509Certificate2 certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path))) if (!string.Equals(certificate.GetNameInfo(X509NameType.SimpleName, false), "YANDEX LLC", StringComparison.OrdinalIgnoreCase)) throw new IOException("Установщик подписан другим издателем.");
            } finally { trust.StateAction = 2; if (trust.State != IntPtr.Zero) WinVerifyTrust(new IntPtr(-1), ref action, ref trust); if (data != IntPtr.Zero) Marshal.FreeHGlobal(data); Marshal.FreeCoTaskMem(pathString); }
        }
    }
}
