using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Oblaro.Tests {
  public sealed class ForegroundAppTests {
    static Dictionary<string, object> Run(string display, out int exitCode) {
      using (var host = Host.StartHost(Path.GetTempPath(), "--foreground-app", display)) {
        var line = host.StandardOutput.ReadLine();
        host.WaitForExit();
        exitCode = host.ExitCode;
        return Host.Json.Deserialize<Dictionary<string, object>>(line);
      }
    }

    [Fact]
    public void TellsTheFocusedApplication() {
      var number = 90;
      while (File.Exists("/tmp/.X11-unix/X" + number)) number++;
      var display = ":" + number;
      using (var server = Host.Start("Xvfb", display + " -nolisten tcp", Path.GetTempPath())) {
        Process terminal = null;
        try {
          for (var wait = 0; wait < 100 && !File.Exists("/tmp/.X11-unix/X" + number); wait++) Thread.Sleep(100);
          int exitCode;
          Assert.Equal(false, Run(display, out exitCode)["ok"]);
          Assert.Equal(1, exitCode);
          terminal = Host.Start("xterm", "-T \"Fenêtre Oblaro\"", Path.GetTempPath(), display);
          using (var focus = Host.Start("xdotool", "search --sync --name Oblaro windowfocus", Path.GetTempPath(), display)) focus.WaitForExit(30000);
          var result = Run(display, out exitCode);
          Assert.Equal(true, result["ok"]);
          Assert.Equal(0, exitCode);
          Assert.Equal(terminal.Id, result["process_id"]);
          Assert.Equal("xterm", result["process_name"]);
          Assert.Equal("/usr/bin/xterm", result["path"]);
          Assert.Equal("Fenêtre Oblaro", result["title"]);
        } finally {
          if (terminal != null) terminal.Kill();
          server.Kill();
        }
      }
    }
  }
}
