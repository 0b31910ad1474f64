// Stand-in for the Oblaro desktop app (an Electron program that can't be had here). It serves the
// app's named pipe to the native host, one connection after another, and when run as
// "/S /currentuser" it is the installer's payload and installs itself for the current user.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Oblaro {
internal static class Program {
  private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  private static string userData;

  private static int Main(string[] args) {
    if (args.Length >= 2 && args[0] == "/S" && args[1] == "/currentuser") return Install();
    var configured = Environment.GetEnvironmentVariable("OBLARO_USER_DATA_DIR");
    if (string.IsNullOrWhiteSpace(configured)) {
      configured = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Oblaro");
    }
    userData = Path.GetFullPath(configured);
    if (args.Length == 2 && args[0] == "--oblaro-ask-request") Deliver(args[1]);
    string name;
    using (var sha = SHA256.Create()) {
      var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(userData.ToLowerInvariant()));
      name = "oblaro-ask-" + BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant().Substring(0, 24);
    }
    while (true) {
      using (var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1)) {
        pipe.WaitForConnection();
        try { Serve(pipe); } catch (IOException) { }
      }
    }
  }

  private static void Serve(Stream pipe) {
    var reader = new StreamReader(pipe, new UTF8Encoding(false));
    var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
    var line = reader.ReadLine();
    // A connection that sends nothing is closed.
    if (line == null) return;
    var message = Json.Deserialize<Dictionary<string, object>>(line);
    object value;
    if (message.TryGetValue("requestId", out value)) {
      Deliver(Convert.ToString(value));
      writer.WriteLine("ok");
    } else if (message.TryGetValue("kind", out value) && "chrome-connect".Equals(value)) {
      writer.WriteLine("ok");
      while ((line = reader.ReadLine()) != null) writer.WriteLine(line);
    }
  }

  private static void Deliver(string requestId) {
    var path = Path.Combine(userData, "incoming", requestId + ".json");
    Console.Error.WriteLine(File.ReadAllText(path));
    Console.Error.Flush();
    File.Delete(path);
  }

  private static int Install() {
    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "oblaro-windows");
    Directory.CreateDirectory(folder);
    File.Copy(Assembly.GetEntryAssembly().Location, Path.Combine(folder, "Oblaro.exe"), true);
    using (var key = Registry.CurrentUser.CreateSubKey(@"Software\a2dbdea2-f51b-596c-9e3a-2fb721f39385")) {
      key.SetValue("InstallLocation", folder);
    }
    return 0;
  }
}
}
