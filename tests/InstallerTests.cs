using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Oblaro.Installer;
using Xunit;

namespace Oblaro.Tests {
  public sealed class InstallerTests {
    static byte[] Resource(string name) {
      using (var stream = typeof(Payload).Assembly.GetManifestResourceStream(name))
      using (var copy = new MemoryStream()) {
        stream.CopyTo(copy);
        return copy.ToArray();
      }
    }

    [Fact]
    public void ExtractWritesTheEmbeddedPayloadAndDisposeRemovesIt() {
      var progress = new List<double>();
      string path, folder;
      using (var payload = Payload.Extract(false, progress.Add)) {
        path = payload.Path;
        folder = payload.Directory;
        Assert.Equal(Path.GetTempPath(), Path.GetDirectoryName(folder) + Path.DirectorySeparatorChar);
        Assert.Equal(Resource("setup.exe"), File.ReadAllBytes(path));
      }
      Assert.Equal(100.0, progress.Last());
      Assert.False(File.Exists(path));
      Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void VerifyPackageRefusesAnythingButTheExactPendingUpdate() {
      var pending = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "oblaro-windows-updater", "pending");
      var file = Path.Combine(Directory.CreateDirectory(pending).FullName, "Oblaro-" + Guid.NewGuid().ToString("N") + ".exe");
      var bytes = Resource("setup.exe");
      File.WriteAllBytes(file, bytes);
      string hash, other;
      using (var sha = SHA512.Create()) {
        hash = Convert.ToBase64String(sha.ComputeHash(bytes));
        other = Convert.ToBase64String(sha.ComputeHash(new byte[1]));
      }
      try {
        Assert.Throws<InvalidDataException>(() => UpdateSession.VerifyPackage(Path.Combine("pending", Path.GetFileName(file)), "0.1.35", hash));
        Assert.Throws<InvalidDataException>(() => UpdateSession.VerifyPackage(Path.Combine(Path.GetTempPath(), Path.GetFileName(file)), "0.1.35", hash));
        Assert.Throws<InvalidDataException>(() => UpdateSession.VerifyPackage(Path.Combine(pending + "2", Path.GetFileName(file)), "0.1.35", hash));
        Assert.Throws<InvalidDataException>(() => UpdateSession.VerifyPackage(Path.ChangeExtension(file, ".msi"), "0.1.35", hash));
        Assert.Throws<InvalidDataException>(() => UpdateSession.VerifyPackage(file, "0.1", hash));
        Assert.Throws<InvalidDataException>(() => UpdateSession.VerifyPackage(file, "0.1.35", hash.Substring(4)));
        Assert.Throws<InvalidDataException>(() => UpdateSession.VerifyPackage(file, "0.1.35", other));
        // The right file passes the hash and stops at the publisher check, which nothing here passes.
        var publisher = Record.Exception(() => UpdateSession.VerifyPackage(file, "0.1.35", hash));
        Assert.NotNull(publisher);
        Assert.IsNotType<InvalidDataException>(publisher);
      } finally {
        File.Delete(file);
      }
    }

    [Fact]
    public void WindowHoldsEveryPartThatTheCodeLooksUp() {
      XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
      XDocument window;
      using (var stream = new MemoryStream(Resource("Window.xaml"))) window = XDocument.Load(stream);
      var parts = window.Descendants().Where(part => part.Attribute(x + "Name") != null).ToDictionary(part => (string)part.Attribute(x + "Name"));
      var expected = new Dictionary<string, string> {
        { "BrandImage", "Image" }, { "VersionLabel", "TextBlock" }, { "FooterNote", "TextBlock" }, { "Eyebrow", "TextBlock" },
        { "Heading", "TextBlock" }, { "Description", "TextBlock" }, { "Stage", "TextBlock" }, { "Detail", "TextBlock" },
        { "Percentage", "TextBlock" }, { "Track", "Grid" }, { "Fill", "Border" }, { "Sweep", "Border" },
        { "CloseButton", "Button" }, { "PrimaryButton", "Button" },
      };
      foreach (var part in expected) Assert.Equal(part.Value, parts[part.Key].Name.LocalName);
      Assert.Same(parts["Track"], parts["Fill"].Parent);
      Assert.Same(parts["Track"], parts["Sweep"].Parent);
      Assert.Equal("Left", (string)parts["Fill"].Attribute("HorizontalAlignment"));
      Assert.Equal("TranslateTransform", parts["Sweep"].Element(parts["Sweep"].Name.Namespace + "Border.RenderTransform").Elements().Single().Name.LocalName);
    }
  }
}
