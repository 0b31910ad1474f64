/*
 * Runs as a helper process that updates the installed app while that app is running, or serves two
 * command-line modes: rendering previews and checking a downloaded package. In update mode, Main
 * checks its own signature, confirms the parent process is the signed installed app, takes a
 * per-session mutex and hands the window to an UpdateSession. The session talks to the parent with
 * one JSON object per line: it writes actions to stdout and reads states on a background thread,
 * passing each one to the UI thread. A "prepare" state verifies and locks the package; "commit"
 * then waits for the parent to exit, runs the installer silently, confirms the new version and
 * launches it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace Oblaro.Installer {
    public enum InstallStage {
        Ready,
        Preparing,
        Installing,
        Complete,
        Failed,
        Checking,
        Downloading
    }

    static class UpdateProgram {
        /// <summary>
        /// WPF needs an STA thread. Exit codes are 0 for success, 1 for any exception or failed
        /// update, 2 for unrecognised arguments, and 3 when the parent is not the installed app or
        /// another helper is already running.
        /// </summary>
        [STAThread]
        static int Main(string[] args) {
            try {
                var app = new Application();
                if (args.Length == 2 && args[0] == "--render-preview") {
                    new InstallerWindow(true, true).RenderPreviews(Path.GetFullPath(args[1]));
                    return 0;
                }
                if (args.Length == 4 && args[0] == "--verify-update") {
                    // Exits with 0 only if the package passes every check; the returned handle is
                    // closed straight away.
                    using (UpdateSession.VerifyPackage(args[1], args[2], args[3])) { }
                    return 0;
                }
                int parentId;
                if (args.Length != 2 || args[0] != "--update" || !int.TryParse(args[1], out parentId)) return 2;
                // Input decoding throws on invalid UTF-8, which ends ReadMessages. AutoFlush makes
                // each output line reach the parent as soon as it is written.
                Console.SetIn(new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false, true)));
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
                // This process's own executable must pass the publisher check before anything else
                // happens.
                Payload.VerifyPublisher(Process.GetCurrentProcess().MainModule.FileName);
                using (var parent = Process.GetProcessById(parentId)) {
                    // Reading Handle makes the Process object open a handle to the parent now and
                    // keep it for later calls.
                    _ = parent.Handle;
                    var installed = InstallerWindow.FindInstalledApplication();
                    // The parent's executable path must match the installed path, compared without
                    // regard to case.
                    if (installed == null || !string.Equals(parent.MainModule.FileName, installed, StringComparison.OrdinalIgnoreCase)) return 3;
                    Payload.VerifyPublisher(installed);
                    bool first;
                    // The Local\ prefix scopes the mutex to the current logon session; if another
                    // instance already owns it, first is false.
                    using (var singleton = new System.Threading.Mutex(true, @"Local\Oblaro.ModernInstaller", out first)) {
                        if (!first) return 3;
                        var window = new InstallerWindow(false, true);
                        window.SetStage(InstallStage.Checking, 0);
                        int exitCode;
                        using (var session = new UpdateSession(window, parent)) {
                            // Messaging starts once the window has loaded. Run returns only after
                            // the window closes, and ExitCode is read after that.
                            window.window.Loaded += (s, e) => session.Start();
                            window.Run(app);
                            exitCode = session.ExitCode;
                        }
                        singleton.ReleaseMutex();
                        return exitCode;
                    }
                }
            } catch { return 1; }
        }
    }

    static class PayloadInfo {
        public const string Version = "0.1.35";
        /// <summary>
        /// The lowercase hex SHA-256 that Payload.Extract requires of the embedded payload.
        /// </summary>
        public const string Hash = PayloadHash.Value;
    }

    sealed class UpdateSession : IDisposable {
        /// <summary>
        /// MaxJsonLength equals the per-line character cap in ReadMessages.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16384 };
        readonly InstallerWindow view;
        readonly Process parent;
        /// <summary>
        /// Read handle on the verified update package, held from prepare until Dispose so that no
        /// one can open the file for writing in between.
        /// </summary>
        FileStream locked;
        string installer;
        string version;
        /// <summary>
        /// preparing is set when a prepare starts and cleared only if it fails. prepared marks a
        /// verified package. committed is set at most once. aborted stops message handling. failed
        /// decides whether the button sends retry.
        /// </summary>
        bool preparing, prepared, committed, aborted, failed;
        internal int ExitCode { get; private set; }

        public UpdateSession(InstallerWindow window, Process owner) {
            view = window;
            parent = owner;
            // The primary action asks the parent to retry after an error state or a failure, and
            // to install otherwise.
            view.UpdateRequested = () => Send(failed ? "retry" : "install");
            // Closing the window marks the session aborted, so later messages are ignored and a
            // prepare still running releases its handle.
            view.window.Closed += (s, e) => aborted = true;
        }

        /// <summary>
        /// The action is inserted without escaping, and every caller passes a fixed lowercase word.
        /// A write error ends the session through Abort.
        /// </summary>
        void Send(string action) {
            try {
                Console.Out.WriteLine("{\"action\":\"" + action + "\"}");
                Console.Out.Flush();
            } catch (IOException) { Abort(); }
        }

        public void ReadMessages() {
            try {
                var line = new StringBuilder();
                int value;
                // Reads one character at a time and splits on '\n'. Invoke waits until the UI
                // thread has handled each message before the next line is read, so states are
                // processed in order.
                while ((value = Console.In.Read()) >= 0) {
                    if (value == '\n') {
                        var message = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(line.ToString());
                        line.Clear();
                        view.window.Dispatcher.Invoke(new Action(() => Receive(message)));
                    } else {
                        // A line reaching 16384 characters throws. That error, malformed JSON and
                        // invalid UTF-8 all end the loop silently through the empty catch.
                        if (line.Length >= 16384) throw new InvalidDataException();
                        line.Append((char)value);
                    }
                }
            } catch { }
            // When input ends or fails, the window closes unless the update is committed; after
            // commit, installation continues.
            view.window.Dispatcher.BeginInvoke(new Action(() => { if (!committed) Abort(); }));
        }

        internal void Start() {
            // hello is written before the reader thread starts.
            Send("hello");
            Task.Run(() => ReadMessages());
        }

        static string Text(System.Collections.Generic.Dictionary<string, object> data, string key) {
            object value;
            // Returns null when the key is missing or its value is not a string, such as a number.
            return data.TryGetValue(key, out value) ? value as string : null;
        }

        void Receive(System.Collections.Generic.Dictionary<string, object> data) {
            // After the window closes or the pipe fails, every later message is dropped.
            if (aborted) return;
            var state = Text(data, "state");
            // show is honoured in every phase.
            if (state == "show") { view.window.Show(); view.window.Activate(); return; }
            // commit is accepted only once, and only after PrepareAsync has verified the package.
            if (state == "commit" && prepared && !committed) { committed = true; view.SetStage(InstallStage.Installing, 0); InstallAsync(); return; }
            // While a prepare is running or after commit, all other states are ignored; a failed
            // prepare clears preparing so they apply again.
            if (committed || preparing) return;
            var candidate = Text(data, "version");
            // Only an x.y.z version such as 0.1.36 replaces the shown version.
            if (candidate != null && Regex.IsMatch(candidate, @"^\d+\.\d+\.\d+$")) view.UpdateVersion = candidate;
            // Any state other than error, including prepare, clears failed, so the button goes
            // back to sending install.
            failed = state == "error";
            if (state == "prepare") {
                preparing = true;
                view.busy = true;
                PrepareAsync(data);
                return;
            }
            // current clears busy before closing the window, and any unknown or missing state
            // falls through to Checking.
            if (state == "ready") view.SetStage(InstallStage.Ready, 100);
            else if (state == "error") view.SetStage(InstallStage.Failed, 0);
            else if (state == "current") { view.busy = false; view.window.Close(); return; }
            else if (state == "downloading") {
                object value;
                double percent;
                // The value is formatted with the invariant culture and parsed again, so 42.5
                // stays 42.5. A missing, unparsable, NaN or infinite value shows 0.
                if (!data.TryGetValue("percent", out value) || !double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out percent) || double.IsNaN(percent) || double.IsInfinity(percent)) percent = 0;
                view.SetStage(InstallStage.Downloading, percent);
                object transferred, total;
                // Byte counts are shown in MiB: 52428800 of 104857600 shows as 50.0 Mo sur 100.0
                // Mo.
                if (data.TryGetValue("transferred", out transferred) && data.TryGetValue("total", out total))
                    view.Part<TextBlock>("Detail").Text = string.Format("{0:0.0} Mo sur {1:0.0} Mo · Vous pouvez continuer à utiliser Oblaro.", Convert.ToDouble(transferred) / 1048576, Convert.ToDouble(total) / 1048576);
            } else view.SetStage(InstallStage.Checking, 0);
        }

        /// <summary>
        /// Runs on the UI thread; only the hashing and signature checks move to the thread pool.
        /// </summary>
        async void PrepareAsync(System.Collections.Generic.Dictionary<string, object> data) {
            view.SetStage(InstallStage.Preparing, 0);
            try {
                installer = Text(data, "installer");
                version = Text(data, "version");
                var hash = Text(data, "sha512");
                locked = await Task.Run(() => VerifyPackage(installer, version, hash));
                // If the window closed during verification, the handle is released and prepared is
                // never sent.
                if (aborted) { Dispose(); return; }
                prepared = true;
                Send("prepared");
            } catch {
                // Clearing preparing lets the parent send new states, and failed makes the button
                // ask for a retry.
                preparing = false;
                Fail("La vérification du paquet a échoué. L’application n’a pas été fermée.");
                Send("failed");
            }
        }

        /// <summary>
        /// Accepts only a rooted .exe under %LOCALAPPDATA%\oblaro-windows-updater\pending\, an
        /// x.y.z version and a Base64 SHA-512 (88 characters ending in "=="). The file is hashed
        /// through the same open handle that is returned, then checked for signature and
        /// ProductVersion.
        /// </summary>
        internal static FileStream VerifyPackage(string path, string version, string hash) {
            // 86 Base64 characters plus "==" make 88, the length of a 64-byte SHA-512 hash in
            // Base64.
            if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) || !Regex.IsMatch(version ?? "", @"^\d+\.\d+\.\d+$") || !Regex.IsMatch(hash ?? "", @"^[A-Za-z0-9+/]{86}==$")) throw new InvalidDataException();
            var full = Path.GetFullPath(path);
            // The trailing separator stops a sibling folder such as pending2 from passing the
            // prefix test. GetFullPath has already resolved any ".." parts, and subfolders of
            // pending are accepted.
            var expected = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "oblaro-windows-updater", "pending") + Path.DirectorySeparatorChar;
            if (!full.StartsWith(expected, StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetExtension(full), ".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
            // FileShare.Read admits readers but denies writers while this stream is open, and the
            // stream that is hashed is the one returned.
            var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
            try {
                using (var sha = SHA512.Create()) {
                    if (Convert.ToBase64String(sha.ComputeHash(stream)) != hash) throw new InvalidDataException();
                }
                Payload.VerifyPublisher(full);
                // ProductVersion must equal the given version exactly, for example 0.1.36.
                if (FileVersionInfo.GetVersionInfo(full).ProductVersion != version) throw new InvalidDataException();
                return stream;
            } catch { stream.Dispose(); throw; }
        }

        async void InstallAsync() {
            // Only an InvalidOperationException shows its own message; any other error shows a
            // generic text. The package handle is released in every case.
            try {
                view.installPath = await Task.Run(() => {
                    // Waits up to 90000 ms, that is 90 seconds, for the parent to exit after it
                    // sent commit.
                    if (!parent.WaitForExit(90000)) throw new InvalidOperationException("Oblaro ne s’est pas fermé. La mise à jour n’a pas été lancée.");
                    // The installer runs silently for the current user, with its own folder as the
                    // working directory.
                    var setup = Process.Start(new ProcessStartInfo(installer, "/S /currentuser --updated") {
                        UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(installer)
                    });
                    using (setup) {
                        setup.WaitForExit();
                        // 3010 is the Windows code for success that needs a restart, so it is
                        // accepted like 0.
                        if (setup.ExitCode != 0 && setup.ExitCode != 3010) throw new InvalidOperationException("Windows a interrompu la mise à jour (code " + setup.ExitCode + "). Téléchargez Oblaro depuis oblaro.example pour réessayer.");
                    }
                    var updated = InstallerWindow.FindInstalledApplication();
                    // The installed app must report the package version with a fourth part of 0:
                    // package 0.1.36 must install 0.1.36.0.
                    if (updated == null || FileVersionInfo.GetVersionInfo(updated).ProductVersion != version + ".0") throw new InvalidOperationException("La nouvelle version installée n’a pas pu être confirmée.");
                    Payload.VerifyPublisher(updated);
                    return updated;
                });
                view.SetStage(InstallStage.Complete, 100);
                view.Part<Button>("PrimaryButton").IsEnabled = false;
                view.Part<Button>("CloseButton").IsEnabled = false;
                view.Part<Button>("PrimaryButton").Content = "Ouverture de Oblaro…";
                // Keeps the Complete stage on screen for 1.5 seconds before launching.
                await Task.Delay(1500);
                // The open handle denies writers while the signature is checked again and the app
                // is started from the same path.
                using (var executable = new FileStream(view.installPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    Payload.VerifyPublisher(view.installPath);
                    Process.Start(new ProcessStartInfo(view.installPath) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(view.installPath) });
                }
                view.busy = false;
                view.window.Close();
            } catch (Exception failure) { Fail(failure is InvalidOperationException ? failure.Message : "La mise à jour a échoué. Vous pouvez relancer Oblaro depuis le menu Démarrer ou télécharger l’installeur depuis oblaro.example."); }
            finally { Dispose(); }
        }

        void Fail(string message) {
            // Makes Main return 1 once the window closes.
            ExitCode = 1;
            view.busy = false;
            failed = true;
            view.SetStage(InstallStage.Failed, 0);
            view.Part<TextBlock>("Detail").Text = message;
            // After commit, a retry is no longer offered: the primary button only closes the
            // window.
            if (committed) {
                view.Part<Button>("PrimaryButton").Content = "Fermer";
                view.UpdateRequested = () => view.window.Close();
            }
        }

        void Abort() {
            aborted = true;
            // After commit the window stays open so InstallAsync can finish, and only later
            // messages are dropped.
            if (!committed) {
                view.busy = false;
                view.window.Close();
            }
        }

        public void Dispose() {
            // Releases the package handle; calling this again does nothing.
            if (locked != null) locked.Dispose();
            locked = null;
        }
    }
}
