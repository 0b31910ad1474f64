using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace Oblaro.Tests {
  public sealed class ComputerCommandTests : IDisposable {
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "oblaro-command-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly List<Dictionary<string, object>> running = new List<Dictionary<string, object>>();
    int exitCode;

    public void Dispose() { Directory.Delete(folder, true); }

    /// <summary>Runs the host with --computer-command from the repository's root, where the README's install step puts PowerShell, and keeps its input open until the result line.</summary>
    Dictionary<string, object> Run(object request) {
      using (var host = Host.StartHost(folder, "--computer-command")) {
        host.StandardInput.WriteLine(Host.Json.Serialize(request));
        host.StandardInput.Flush();
        while (true) {
          var line = Host.Json.Deserialize<Dictionary<string, object>>(host.StandardOutput.ReadLine());
          if (!line.ContainsKey("status")) {
            host.StandardInput.Close();
            host.WaitForExit();
            exitCode = host.ExitCode;
            return line;
          }
          running.Add(line);
        }
      }
    }

    [Fact]
    public void RunsAScriptInTheFolderGiven() {
      var result = Run(new { script = "Write-Output 'un'; (Get-Location).Path", cwd = folder, timeout_ms = 60000 });
      Assert.Equal(true, result["ok"]);
      Assert.Equal(0, result["exit_code"]);
      Assert.Equal("un\n" + folder + "\n", result["stdout"]);
      Assert.Equal(folder, result["working_directory"]);
    }

    [Fact]
    public void ReportsAFailingScriptWithItsExitCodeAndErrorText() {
      var result = Run(new { script = "[Console]::Error.WriteLine('échec du script'); exit 3", cwd = folder, timeout_ms = 60000 });
      Assert.Equal(false, result["ok"]);
      Assert.Equal(3, result["exit_code"]);
      Assert.Contains("échec du script", (string)result["stderr"]);
    }

    [Fact]
    public void StopsAScriptThatOutlivesItsTimeoutAndTheProcessesItStarted() {
      var result = Run(new { script = "$child = Start-Process -PassThru sleep -ArgumentList 300; Write-Output $child.Id; Start-Sleep 60", cwd = folder, timeout_ms = 4000 });
      Assert.Equal(true, result["timed_out"]);
      Assert.Equal(false, result["ok"]);
      Assert.NotEmpty(running);
      var child = "/proc/" + ((string)result["stdout"]).Trim() + "/stat";
      // A killed child that nothing reaps stays as a zombie (state Z).
      Func<bool> gone = () => !File.Exists(child) || File.ReadAllText(child).Split(')')[1].Trim()[0] == 'Z';
      for (var wait = 0; wait < 50 && !gone(); wait++) Thread.Sleep(100);
      Assert.True(gone());
    }

    [Theory]
    [InlineData(" ", 5000, null)]
    [InlineData("Write-Output 1", 999, null)]
    [InlineData("Write-Output 1", 5000, "/nonexistent/oblaro")]
    public void RefusesBadInput(string script, int timeout, string cwd) {
      var result = Run(new { script, cwd = cwd ?? folder, timeout_ms = timeout });
      Assert.Equal(false, result["ok"]);
      Assert.Equal(1, exitCode);
    }
  }
}
