/*
 * Handles the command line: it verifies the embedded payload, installs quietly, renders preview
 * images, or shows the installer window in normal or preview mode. Both install paths take the
 * same session-local named mutex, so a second instance returns 3. Other exit codes are 0 for
 * success, 1 for any exception, 2 for unknown arguments and 4 when the second argument is not
 * empty.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;

namespace Oblaro.Installer {
  internal static class Program {
    [STAThread]
    private static int Main(string[] args) {
      try {
        if (args.Length == 2 && (args[0] == "--verify-payload" || args[0] == "--verify-payload-hash")) {
          if (args[1] != "") return 4;
          using (Payload ignored = Payload.Extract(args[0] == "--verify-payload", delegate(double ignoredProgress) { })) { }
          return 0;
        }
        if (args.Length == 2 && args[0] == "--install-quiet") {
          if (args[1] != "") return 4;
          bool createdQuiet;
          // The mutex is requested as owned; if another process already holds the name,
          // createdQuiet is false and the install is skipped.
          using (Mutex mutexQuiet = new Mutex(true, @"Local\Oblaro.ModernInstaller", out createdQuiet)) { if (!createdQuiet) return 3; InstallPackageQuiet(); mutexQuiet.ReleaseMutex(); }
          return 0;
        }
        // The Application is created only for the window paths, after the command-line paths have
        // returned.
        Application app = new Application();
        if (args.Length == 2 && args[0] == "--render-preview") { new InstallerWindow(true).RenderPreviews(Path.GetFullPath(args[1])); return 0; }
        if (args.Length != 0 && !(args.Length == 1 && args[0] == "--preview")) return 2;
        bool created;
        using (Mutex mutex = new Mutex(true, @"Local\Oblaro.ModernInstaller", out created)) { if (!created) return 3; new InstallerWindow(args.Length == 1).Run(app); mutex.ReleaseMutex(); }
        return 0;
      } catch (Exception ex) { Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message); return 1; }
    }
    private static void InstallPackageQuiet() { InstallerWindow.InstallPackage(delegate(double ignored) { }, delegate { }); }
  }
}
