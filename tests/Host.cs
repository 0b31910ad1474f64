using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Oblaro.Tests {
  /// <summary>Starts the host's native executable and the app stand-in from the build's folder, as the browser and the host do.</summary>
  static class Host {
    internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    internal static readonly string Folder = Path.Combine(Root, "OblaroNativeHost", "bin", "Debug", "net48");
    internal const string Origin = "chrome-extension://your-extension-id-1/";
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    internal static Process Start(string program, string arguments, string userData, string display = null) {
      var start = new ProcessStartInfo(program, arguments) {
        UseShellExecute = false, WorkingDirectory = Root,
        RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
      };
      start.EnvironmentVariables["OBLARO_USER_DATA_DIR"] = userData;
      start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Folder, "libkernel32.so");
      start.EnvironmentVariables["LD_LIBRARY_PATH"] = Folder;
      if (display != null) start.EnvironmentVariables["DISPLAY"] = display;
      return Process.Start(start);
    }

    internal static Process StartHost(string userData, string argument = Origin, string display = null) {
      return Start(Path.Combine(Folder, "OblaroNativeHost"), argument, userData, display);
    }

    internal static void Write(Process host, byte[] frame) {
      host.StandardInput.BaseStream.Write(frame, 0, frame.Length);
      host.StandardInput.BaseStream.Flush();
    }

    internal static byte[] Frame(object message) {
      var payload = Encoding.UTF8.GetBytes(Json.Serialize(message));
      var frame = new byte[payload.Length + 4];
      BitConverter.GetBytes(payload.Length).CopyTo(frame, 0);
      payload.CopyTo(frame, 4);
      return frame;
    }

    internal static Dictionary<string, object> Read(Process host) {
      var output = host.StandardOutput.BaseStream;
      var length = BitConverter.ToInt32(ReadExactly(output, 4), 0);
      return Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(ReadExactly(output, length)));
    }

    static byte[] ReadExactly(Stream input, int length) {
      var buffer = new byte[length];
      for (int offset = 0, read; offset < length; offset += read) {
        if ((read = input.Read(buffer, offset, length - offset)) <= 0) throw new EndOfStreamException();
      }
      return buffer;
    }

    /// <summary>One message as the browser sends it: the reply frame, and the host's exit code.</summary>
    internal static Dictionary<string, object> Send(string userData, byte[] frame, out int exitCode, string origin = Origin) {
      using (var host = StartHost(userData, origin)) {
        Write(host, frame);
        var reply = Read(host);
        host.StandardInput.Close();
        host.WaitForExit();
        exitCode = host.ExitCode;
        return reply;
      }
    }

    internal static Dictionary<string, object> Send(string userData, object message, out int exitCode) {
      return Send(userData, Frame(message), out exitCode);
    }

    /// <summary>Starts the app stand-in from the given file and waits until its pipe answers.</summary>
    internal static Process StartApp(string userData, string executable = null) {
      var app = Start(executable ?? Path.Combine(Folder, "Oblaro.exe"), "", userData);
      using (ConnectToApp(userData)) { }
      return app;
    }

    internal static NamedPipeClientStream ConnectToApp(string userData) {
      using (var sha = SHA256.Create()) {
        var hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(userData.ToLowerInvariant()))).Replace("-", "").ToLowerInvariant();
        var pipe = new NamedPipeClientStream(".", "oblaro-ask-" + hash.Substring(0, 24), PipeDirection.InOut);
        pipe.Connect(15000);
        return pipe;
      }
    }

    /// <summary>Ends every process started with this user-data folder, the apps that the host started included.</summary>
    internal static void EndProcesses(string userData) {
      var mark = "\0OBLARO_USER_DATA_DIR=" + userData + "\0";
      foreach (var process in Process.GetProcesses()) {
        try {
          var environment = "\0" + Encoding.UTF8.GetString(File.ReadAllBytes("/proc/" + process.Id + "/environ"));
          if (environment.Contains(mark)) process.Kill();
        } catch (Exception) { }
      }
    }
  }
}
