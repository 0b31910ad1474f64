using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Oblaro.Tests {
  public sealed class NativeHostTests : IDisposable {
    readonly string userData = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "oblaro-test-" + Guid.NewGuid().ToString("N"))).FullName;
    int exitCode;

    public void Dispose() {
      Host.EndProcesses(userData);
      Directory.Delete(userData, true);
    }

    Dictionary<string, object> Received(System.Diagnostics.Process app) {
      return Host.Json.Deserialize<Dictionary<string, object>>(app.StandardError.ReadLine());
    }

    [Fact]
    public void RefusesForeignOriginsBadLengthsAndUnknownTypes() {
      Assert.Equal("forbidden_origin", Host.Send(userData, Host.Frame(new { type = "wake-oblaro" }), out exitCode, "chrome-extension://other/")["error"]);
      Assert.Equal(1, exitCode);
      Assert.Equal("invalid_length", Host.Send(userData, new byte[] { 1, 0, 0, 0, 0x7b }, out exitCode)["error"]);
      Assert.Equal(1, exitCode);
      Assert.Equal("invalid_type", Host.Send(userData, new { type = "paste" }, out exitCode)["error"]);
      Assert.Equal(1, exitCode);
    }

    [Fact]
    public void AskSelectionReachesTheRunningAppThroughThePipeCheck() {
      var app = Host.StartApp(userData);
      var reply = Host.Send(userData, new { type = "ask-selection", text = "  Bonjour\r\nle monde \r\n", sourceTitle = " Titre ", sourceUrl = "https://moi:secret@example.org/page?q=1#partie" }, out exitCode);
      Assert.Equal(true, reply["accepted"]);
      Assert.Equal(0, exitCode);
      var request = Received(app);
      Assert.Equal("text", request["kind"]);
      Assert.Equal("Bonjour\nle monde", request["text"]);
      Assert.Equal("Titre", request["sourceTitle"]);
      Assert.Equal("https://example.org/page", request["sourceUrl"]);
      Assert.Empty(Directory.GetFiles(Path.Combine(userData, "incoming")));
      Assert.Equal("empty_selection", Host.Send(userData, new { type = "ask-selection", text = " \r\n " }, out exitCode)["error"]);
      Assert.Equal(1, exitCode);
    }

    [Fact]
    public void RefusesAPipeServerThatIsNotTheOblaroExeBesideTheHost() {
      var copy = Path.Combine(userData, "Oblaro.exe");
      File.Copy(Path.Combine(Host.Folder, "Oblaro.exe"), copy);
      Host.StartApp(userData, copy);
      Assert.Equal("oblaro_untrusted", Host.Send(userData, new { type = "ask-selection", text = "x" }, out exitCode)["error"]);
      Assert.Equal(1, exitCode);
    }

    [Fact]
    public void ShareImageKeepsPngDataUrlsAndRefusesOthers() {
      var app = Host.StartApp(userData);
      Assert.Equal(true, Host.Send(userData, new { type = "share-image", dataUrl = "data:image/png;base64,iVBORw0KGgo=", name = "capture.png" }, out exitCode)["accepted"]);
      var request = Received(app);
      Assert.Equal("image", request["kind"]);
      Assert.Equal("data:image/png;base64,iVBORw0KGgo=", request["dataUrl"]);
      Assert.Equal("capture.png", request["name"]);
      Assert.Equal("invalid_image", Host.Send(userData, new { type = "share-image", dataUrl = "data:image/gif;base64,R0lGOD==" }, out exitCode)["error"]);
    }

    [Fact]
    public void OpenIntegratedKeepsTheQueryAndRefusesOtherSchemes() {
      var app = Host.StartApp(userData);
      Assert.Equal(true, Host.Send(userData, new { type = "open-integrated", sourceUrl = "https://moi:secret@example.org/a?b=1#c" }, out exitCode)["accepted"]);
      var request = Received(app);
      Assert.Equal("open-browser", request["kind"]);
      Assert.Equal("https://example.org/a?b=1", request["sourceUrl"]);
      Assert.Equal("invalid_url", Host.Send(userData, new { type = "open-integrated", sourceUrl = "file:///etc/passwd" }, out exitCode)["error"]);
    }

    [Fact]
    public void WakeStartsOblaroFromTheHostsFolder() {
      Assert.Equal(true, Host.Send(userData, new { type = "wake-oblaro" }, out exitCode)["accepted"]);
      Assert.Equal(0, exitCode);
      using (var pipe = Host.ConnectToApp(userData))
      using (var reader = new StreamReader(pipe))
      using (var writer = new StreamWriter(pipe) { AutoFlush = true }) {
        writer.WriteLine("{\"kind\":\"chrome-connect\"}");
        Assert.Equal("ok", reader.ReadLine());
      }
    }

    [Fact]
    public void AskSelectionWithNoAppRunningStartsItWithTheRequest() {
      using (var host = Host.StartHost(userData)) {
        Host.Write(host, Host.Frame(new { type = "ask-selection", text = "Une question" }));
        Assert.Equal(true, Host.Read(host)["accepted"]);
        // The app that the host starts writes to the host's standard error the request it was given.
        var request = Host.Json.Deserialize<Dictionary<string, object>>(host.StandardError.ReadLine());
        Assert.Equal("Une question", request["text"]);
        var incoming = Path.Combine(userData, "incoming");
        for (var wait = 0; wait < 50 && Directory.GetFiles(incoming).Length > 0; wait++) System.Threading.Thread.Sleep(100);
        Assert.Empty(Directory.GetFiles(incoming));
      }
    }

    [Fact]
    public void BridgeRelaysMessagesBothWays() {
      var app = Host.StartApp(userData);
      using (var host = Host.StartHost(userData)) {
        Host.Write(host, Host.Frame(new { type = "bridge-connect", version = "1" }));
        var ready = Host.Read(host);
        Assert.Equal("bridge-ready", ready["type"]);
        Assert.Equal(true, ready["accepted"]);
        Host.Write(host, Host.Frame(new { id = 1, text = "aller" }));
        Assert.Equal("aller", Host.Read(host)["text"]);
        Host.Write(host, Host.Frame(new { id = 2, text = "retour é" }));
        Assert.Equal("retour é", Host.Read(host)["text"]);
        // The app hanging up ends the bridge, though the browser keeps its side open.
        app.Kill();
        Assert.True(host.WaitForExit(5000));
        Assert.Equal(0, host.ExitCode);
      }
    }
  }
}
