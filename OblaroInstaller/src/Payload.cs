/*
 * Unpacks the installer embedded as the "setup.exe" resource into a new per-run folder under the
 * temp directory. It then reopens the file read-only and keeps that handle, so the file that was
 * checked is the one left on disk. Extract reports copy progress up to 95, compares the file's
 * SHA-256 with PayloadInfo.Hash, optionally checks its Authenticode publisher, and then reports
 * 100. VerifyPublisher is also called on its own, using WinVerifyTrust and a match on the signer
 * name. Dispose releases the handle and removes the file and folder, and Extract calls it itself
 * when any step fails.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Oblaro.Installer {
    sealed class Payload : IDisposable {
        FileStream locked;
        public string Directory { get; private set; }
        public string Path { get; private set; }

        public static Payload Extract(bool verifySignature, Action<double> progress) {
            var payload = new Payload();
            // A new GUID in "N" form (32 hex digits, no dashes) gives each run its own folder, so
            // the CreateNew open below does not hit an earlier extraction.
            payload.Directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Oblaro-install-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(payload.Directory);
            payload.Path = System.IO.Path.Combine(payload.Directory, "Oblaro-Payload.exe");
            try {
                using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("setup.exe")) {
                    if (resource == null) throw new InvalidOperationException("Le paquet d’installation est absent. Téléchargez à nouveau Oblaro.");
                    // CreateNew throws if the file already exists, and FileShare.None keeps anyone
                    // else from opening it while it is being written.
                    using (var output = new FileStream(payload.Path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        var buffer = new byte[1024 * 1024];
                        int count;
                        long copied = 0;
                        while ((count = resource.Read(buffer, 0, buffer.Length)) > 0) {
                            output.Write(buffer, 0, count);
                            copied += count;
                            // Copying fills the range 0 to 95, leaving the last 5 for the checks;
                            // for example, 512 MiB copied of a 1024 MiB resource reports 47.5.
                            progress(95.0 * copied / resource.Length);
                        }
                    }
                }
                // The write handle is already closed here. This read handle denies writers through
                // FileShare.Read, is the one the hash is read through, and stays in locked until
                // Dispose.
                payload.locked = new FileStream(payload.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                using (var sha = SHA256.Create()) {
                    // Produces lowercase hex without dashes, which is the form compared by ordinal
                    // equality with PayloadInfo.Hash.
                    var actual = BitConverter.ToString(sha.ComputeHash(payload.locked)).Replace("-", "").ToLowerInvariant();
                    if (actual != PayloadInfo.Hash) throw new InvalidOperationException("Le paquet d’installation est endommagé. Téléchargez à nouveau Oblaro.");
                }
                if (verifySignature) VerifyPublisher(payload.Path);
                progress(100.0);
                return payload;
            } catch {
                payload.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Throws unless WinVerifyTrust accepts the file's Authenticode signature and the signer's
        /// simple name is exactly "Oblaro Tech SARL".
        /// </summary>
        public static void VerifyPublisher(string path) {
            // WinTrustData refers to the file info by pointer, so the struct is marshaled into
            // unmanaged memory, with Size filled in as the native cbStruct.
            var file = new WinTrustFile { Size = (uint)Marshal.SizeOf(typeof(WinTrustFile)), Path = path };
            IntPtr filePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFile)));
            try {
                Marshal.StructureToPtr(file, filePtr, false);
                // UIChoice 2 is WTD_UI_NONE, UnionChoice 1 selects the file member, and
                // StateAction 1 is WTD_STATEACTION_VERIFY; RevocationChecks stays 0, which is
                // WTD_REVOKE_NONE.
                var data = new WinTrustData {
                    Size = (uint)Marshal.SizeOf(typeof(WinTrustData)), UIChoice = 2, UnionChoice = 1, File = filePtr, StateAction = 1
                };
                // This GUID is WINTRUST_ACTION_GENERIC_VERIFY_V2, the Authenticode verification
                // policy.
                var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
                try {
                    // A window handle of -1 (INVALID_HANDLE_VALUE) means there is no interactive
                    // user. Any nonzero result, whether the file is unsigned or untrusted, throws.
                    if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0)
                        throw new InvalidOperationException("La signature du paquet n’a pas pu être validée. Téléchargez l’installeur depuis oblaro.example.");
                    // The signer certificate is read again from the path and checked by its simple
                    // name only.
                    using (var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path))) {
                        if (certificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false) != "Oblaro Tech SARL")
                            throw new InvalidOperationException("L’éditeur du paquet ne correspond pas à Oblaro Tech SARL.");
                    }
                } finally {
                    // StateAction 2 is WTD_STATEACTION_CLOSE, which frees the state that the
                    // verify call left in data.State; this runs even when validation throws.
                    data.StateAction = 2;
                    WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                }
            } finally {
                // DestroyStructure frees the Unicode string that StructureToPtr allocated for
                // Path, and only then is the block itself freed.
                Marshal.DestroyStructure(filePtr, typeof(WinTrustFile));
                Marshal.FreeHGlobal(filePtr);
            }
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

        /// <summary>
        /// Mirrors WINTRUST_DATA; field order and types must match the native layout, because Size
        /// is taken from this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WinTrustData {
            public uint Size; public IntPtr Policy; public IntPtr SIP; public uint UIChoice;
            public uint RevocationChecks; public uint UnionChoice; public IntPtr File; public uint StateAction;
            public IntPtr State; public IntPtr URL; public uint ProviderFlags; public uint UIContext; public IntPtr SignatureSettings;
        }

        /// <summary>
        /// Mirrors WINTRUST_FILE_INFO; Path marshals as a Unicode string pointer, while Handle and
        /// KnownSubject stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WinTrustFile {
            public uint Size;
            [MarshalAs(UnmanagedType.LPWStr)] public string Path;
            public IntPtr Handle;
            public IntPtr KnownSubject;
        }

        /// <summary>
        /// Closes locked first, because the open handle would make File.Delete fail. The folder
        /// delete is not recursive, so a folder that still holds files is kept. IO and access
        /// errors are swallowed, so this can run on a partly built payload or run twice.
        /// </summary>
        public void Dispose() {
            if (locked != null) { locked.Dispose(); locked = null; }
            try { if (Path != null) File.Delete(Path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            try { if (Directory != null) System.IO.Directory.Delete(Directory, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
