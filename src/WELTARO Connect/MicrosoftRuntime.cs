/*
 * Downloads and runs the Microsoft Visual C++ x64 redistributable installer after asking the user,
 * and refuses to run it unless its signature checks out. TrustedMicrosoft has WinVerifyTrust check
 * the file's Authenticode signature, then reads the signing certificate and requires its subject
 * to name Microsoft Corporation. Offer shows a Spanish prompt when the language is "es" and an
 * English one otherwise. It downloads to a fixed path, verifies the file, starts the installer and
 * waits for it to exit. It then turns the exit code into success, a restart notice or an
 * IOException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Weltaro.Connect
{
    public static class MicrosoftRuntime
    {
        /// <summary>
        /// The layout mirrors the native file-information structure that WinVerifyTrust reads
        /// through a pointer, so field order and the Size value must match it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct TrustFile
        {
            public uint Size;
            [MarshalAs(UnmanagedType.LPWStr)] public string File;
            public IntPtr Handle;
            public IntPtr Subject;
        }

        /// <summary>
        /// The sequential layout mirrors the native trust-data structure. File holds the address of
        /// the unmanaged copy of TrustFile.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct TrustData
        {
            public uint Size;
            public IntPtr Policy;
            public IntPtr Sip;
            public uint Ui;
            public uint Revocation;
            public uint Choice;
            public IntPtr File;
            public uint State;
            public IntPtr StateData;
            public IntPtr Url;
            public uint Flags;
            public uint Context;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

        public static bool TrustedMicrosoft(string file)
        {
            // Using the full path keeps the native check independent of the current directory.
            var info = new TrustFile { Size = (uint)Marshal.SizeOf(typeof(TrustFile)), File = Path.GetFullPath(file) };
            var pointer = Marshal.AllocHGlobal(Marshal.SizeOf(info));
            try
            {
                // Copies the structure into unmanaged memory and marshals File as a native
                // wide-string pointer. DestroyStructure in the finally block frees that string
                // before the block itself is freed.
                Marshal.StructureToPtr(info, pointer, false);
                var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                var data = new TrustData
                {
                    Size = (uint)Marshal.SizeOf(typeof(TrustData)), Ui = 2, Choice = 1, File = pointer,
                };
                // Any nonzero result counts as untrusted, and the certificate is read only after
                // the signature has verified. A CryptographicException while reading the
                // certificate also returns false.
                if (WinVerifyTrust(IntPtr.Zero, ref action, ref data) != 0) return false;
                // The subject check is a case-insensitive substring match. For example, a subject
                // containing "CN=..., O=Microsoft Corporation, ..." passes.
                using (var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(file)))
                    return certificate.Subject.IndexOf("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (CryptographicException) { return false; }
            finally
            {
                Marshal.DestroyStructure(pointer, typeof(TrustFile));
                Marshal.FreeHGlobal(pointer);
            }
        }

        /// <summary>
        /// Returns without doing anything if the user does not press OK. Failures surface as
        /// IOException with the message "runtime-signature" or "runtime-installation", or as
        /// exceptions from the download.
        /// </summary>
        public static async Task Offer(IWin32Window owner, string language)
        {
            var spanish = language == "es";
            if (MessageBox.Show(owner, spanish
                ? "El plugin de camiones necesita Microsoft Visual C++ en este PC. Connect descargará el instalador oficial y lo abrirá para que completes la instalación. ¿Continuar?"
                : "Truck telemetry needs Microsoft Visual C++ on this PC. Connect will download Microsoft\u2019s official installer and open it for you to complete setup. Continue?",
                "WELTARO Connect", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) != DialogResult.OK)
                return;

            // The installer always goes to the same file under the "prerequisites" folder of the
            // data directory, so a later download replaces the earlier one.
            var directory = Path.Combine(Preferences.DataDirectory, "prerequisites");
            Directory.CreateDirectory(directory);
            var file = Path.Combine(directory, "VC_redist.x64.exe");
            // Adds TLS 1.2 to the enabled protocols without removing any that are already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (var client = new WebClient())
                await client.DownloadFileTaskAsync(new Uri("https://aka.ms/vc14/vc_redist.x64.exe"), file);
            if (!TrustedMicrosoft(file)) throw new IOException("runtime-signature");

            // Shell execution lets Windows launch the installer, including any elevation prompt
            // the installer's manifest requests.
            using (var process = Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }))
            {
                // Waiting happens on a thread-pool thread, so the awaiting UI thread stays
                // responsive.
                await Task.Run(new Action(process.WaitForExit));
                // Exit codes 0, 3010 and 1638 count as success, and every other code throws. Code
                // 3010 also shows the restart message.
                if (process.ExitCode != 0 && process.ExitCode != 3010 && process.ExitCode != 1638)
                    throw new IOException("runtime-installation");
                if (process.ExitCode == 3010)
                    MessageBox.Show(owner, spanish
                        ? "Reinicia Windows para terminar de instalar el componente de Microsoft."
                        : "Restart Windows to finish installing the Microsoft component.",
                        "WELTARO Connect");
            }
        }
    }
}
