/*
 * Runs as a browser native-messaging host, or, when given a single flag argument, as one of two
 * helper commands. In host mode Main checks the origin argument against a fixed set and reads one
 * length-prefixed JSON message from standard input. A bridge-connect message starts a two-way
 * relay between the browser and the app over a named pipe. Any other accepted message is written
 * as a request file in the user-data "incoming" folder; the host then tells the app about it
 * through the pipe, or launches Oblaro.exe with the request id. Replies go through WriteFrame,
 * which holds a shared lock so the relay's two threads never interleave frames.
 * "--computer-command" runs a PowerShell script inside a job object, and "--foreground-app" prints
 * the foreground window's process as one JSON line.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace OblaroNativeHost {
internal static class Program {
  /// <summary>
  /// Caps incoming payload lengths, outgoing frame sizes and the serializer's JSON length alike: 4
  /// * 1024 * 1024 = 4194304 bytes.
  /// </summary>
  private const int MaxMessageBytes = 4 * 1024 * 1024;
  /// <summary>
  /// Matched with an ordinal, case-sensitive lookup, so the origin argument must equal an entry
  /// exactly, including the trailing slash.
  /// </summary>
  private static readonly HashSet<string> AllowedOrigins = new HashSet<string>(StringComparer.Ordinal) {
    "chrome-extension://your-extension-id-1/",
    "chrome-extension://your-extension-id-2/",
  };
  private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = MaxMessageBytes };
  /// <summary>
  /// Held for a whole frame (prefix and payload) so the main thread and the relay's output thread
  /// cannot write parts of different frames between each other.
  /// </summary>
  private static readonly object OutputLock = new object();

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint processId);

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref uint size);

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool CloseHandle(IntPtr handle);

  /// <summary>
  /// The helper flags are checked before the origin check and outside the try, so those modes never
  /// write a framed reply. Host mode exits with 0 when accepted and 1 when rejected.
  /// </summary>
  private static int Main(string[] args) {
    if (args.Length == 1 && args[0] == "--computer-command") {
      return ComputerCommand.Run();
    }
    if (args.Length == 1 && args[0] == "--foreground-app") {
      return ForegroundApp.Run();
    }
    try {
      // Missing arguments or an unknown origin are refused before anything is read from standard
      // input.
      if (args.Length < 1 || !AllowedOrigins.Contains(args[0])) {
        return Reply(new Dictionary<string, object>{{"accepted", false}, {"error", "forbidden_origin"}}, 1);
      }
      var input = Console.OpenStandardInput();
      var request = ReadMessage(input);
      var type = Value(request, "type");
      // A bridge-connect message keeps the process alive for a whole session; every other type is
      // handled once and the process ends.
      if (type == "bridge-connect") return RunBridge(input, request);
      PersistRequest(request);
      return Reply(new Dictionary<string, object>{{"accepted", true}}, 0);
    } catch (Exception error) {
      // Most messages thrown here are short codes such as "invalid_type". Longer ones are cut, so
      // a 120-character message is sent as its first 80 characters.
      var reason = error.Message ?? "invalid_request";
      if (reason.Length > 80) reason = reason.Substring(0, 80);
      return Reply(new Dictionary<string, object>{{"accepted", false}, {"error", reason}}, 1);
    }
  }

  /// <summary>
  /// Passes launch false with 24 attempts, so it retries without ever starting the app: one 500 ms
  /// try and then 23 tries of 250 ms, each followed by a 250 ms sleep, gives roughly 12 seconds at
  /// most. The handshake sends the browser's version, requires an "ok" line back, and only then
  /// reports bridge-ready to the browser.
  /// </summary>
  private static int RunBridge(Stream chromeInput, Dictionary<string, object> first) {
    var userData = UserDataDirectory();
    using (var pipe = ConnectToApp(userData, false, 24))
    {
      if (pipe == null) throw new IOException("oblaro_unavailable");
      // The writer owns the pipe (leaveOpen false), so closing it in the finally below closes the
      // pipe too; the reader leaves the pipe open.
      using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, false))
      using (var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true))
      {
        writer.AutoFlush = true;
        writer.WriteLine(Json.Serialize(new Dictionary<string, object>{{"kind", "chrome-connect"}, {"version", Value(first, "version")}}));
        if (!string.Equals(reader.ReadLine(), "ok", StringComparison.Ordinal)) throw new IOException("bridge_rejected");
        WriteFrame(new Dictionary<string, object>{{"type", "bridge-ready"}, {"accepted", true}});

        // Set by the output thread and read only after the Join below.
        Exception outputFailure = null;
        var output = new Thread(delegate() {
          try {
            string line;
            while ((line = reader.ReadLine()) != null) {
              // Each pipe line must hold one complete JSON value. It is parsed and then
              // re-serialised as a length-prefixed frame for the browser.
              var value = Json.DeserializeObject(line);
              WriteFrame(value);
            }
          } catch (Exception error) {
            outputFailure = error;
          } finally {
            // Closing the browser input does not break a read that is already waiting on it, so when
            // the app side ends cleanly the host exits here.
            try { chromeInput.Close(); } catch { }
            if (outputFailure == null) Environment.Exit(0);
          }
        });
        // A background thread does not keep the process alive once Main returns.
        output.IsBackground = true;
        output.Start();

        try {
          while (true) {
            // Browser frames are forwarded as one JSON line each. The loop ends only through an
            // exception: EndOfStreamException from ReadExactly means the browser closed its side,
            // and any other error goes on to Main's catch after the finally runs.
            var request = ReadMessage(chromeInput);
            writer.WriteLine(Json.Serialize(request));
          }
        } catch (EndOfStreamException) {
        } finally {
          // Closing the writer flushes it and closes the pipe, which ends the output thread's
          // ReadLine; the join is capped at one second because the thread is background.
          try { writer.Close(); } catch { }
          output.Join(1000);
        }
        // End-of-stream and IO errors from the pipe closing count as a normal shutdown; any other
        // error from the output thread is rethrown to Main.
        if (outputFailure != null && !(outputFailure is EndOfStreamException) && !(outputFailure is IOException)) throw outputFailure;
      }
    }
    return 0;
  }

  /// <summary>
  /// The request file is fully written before the app is told about it, so the app can find the
  /// file by id whether the id comes over the pipe or as a launch argument.
  /// </summary>
  private static void PersistRequest(Dictionary<string, object> message) {
    var type = Value(message, "type");
    var request = new Dictionary<string, object>();
    // Makes a single connection attempt. If it succeeds, the pipe is closed without sending a
    // message; if no app answers, Oblaro.exe is started with no arguments.
    if (type == "wake-oblaro") {
      using (var pipe = ConnectToApp(UserDataDirectory(), false)) {
        if (pipe == null) LaunchOblaro(String.Empty);
      }
      return;
    }
    if (type == "ask-selection") {
      // The 40000-character cap applies after trimming, so a selection of only whitespace is
      // rejected as empty_selection.
      var text = CleanText(Value(message, "text"), 40000);
      if (text.Length == 0) throw new InvalidDataException("empty_selection");
      request["kind"] = "text";
      request["text"] = text;
      AddSource(request, message);
    } else if (type == "share-image") {
      var dataUrl = Value(message, "dataUrl");
      if (!IsSafeImageDataUrl(dataUrl)) throw new InvalidDataException("invalid_image");
      request["kind"] = "image";
      request["dataUrl"] = dataUrl;
      request["name"] = CleanText(Value(message, "name"), 180);
      AddSource(request, message);
    } else if (type == "open-integrated") {
      // Only this type keeps the query string; source URLs added by AddSource drop it.
      var sourceUrl = SanitizeUrl(Value(message, "sourceUrl"), true);
      if (sourceUrl.Length == 0) throw new InvalidDataException("invalid_url");
      request["kind"] = "open-browser";
      request["sourceUrl"] = sourceUrl;
    } else {
      throw new InvalidDataException("invalid_type");
    }

    // The "D" format gives the 36-character hyphenated form, which becomes both the file name and
    // the id sent to the app.
    var requestId = Guid.NewGuid().ToString("D");
    var userData = UserDataDirectory();
    var directory = Path.Combine(userData, "incoming");
    Directory.CreateDirectory(directory);
    var finalPath = Path.Combine(directory, requestId + ".json");
    // The temporary name includes this process's id. Writing there and then moving it means the
    // final .json name appears only once its content is complete.
    var temporaryPath = finalPath + "." + Process.GetCurrentProcess().Id + ".tmp";
    File.WriteAllText(temporaryPath, Json.Serialize(request), new UTF8Encoding(false));
    File.Move(temporaryPath, finalPath);

    // A single attempt. The app must answer "ok"; no pipe, a closed pipe or any other answer falls
    // through to launching the app with the id.
    using (var pipe = ConnectToApp(userData, false))
    {
      if (pipe != null) {
        using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 256, true))
        using (var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 256, true)) {
          writer.AutoFlush = true;
          writer.WriteLine(Json.Serialize(new Dictionary<string, object>{{"requestId", requestId}}));
          if (string.Equals(reader.ReadLine(), "ok", StringComparison.Ordinal)) return;
        }
      }
    }
    LaunchOblaro("--oblaro-ask-request \"" + requestId + "\"");
  }

  /// <summary>
  /// Adds a field only when its cleaned value is non-empty, so a missing or invalid title or URL
  /// leaves that key out of the request.
  /// </summary>
  private static void AddSource(Dictionary<string, object> request, Dictionary<string, object> message) {
    var title = CleanText(Value(message, "sourceTitle"), 240);
    var url = SanitizeUrl(Value(message, "sourceUrl"), false);
    if (title.Length > 0) request["sourceTitle"] = title;
    if (url.Length > 0) request["sourceUrl"] = url;
  }

  /// <summary>
  /// An OBLARO_USER_DATA_DIR value that is not blank overrides the default under the roaming
  /// application-data folder. GetFullPath normalises the path so that the same folder always
  /// produces the same pipe name.
  /// </summary>
  private static string UserDataDirectory() {
    var configured = Environment.GetEnvironmentVariable("OBLARO_USER_DATA_DIR");
    if (string.IsNullOrWhiteSpace(configured)) {
      configured = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Oblaro");
    }
    return Path.GetFullPath(configured);
  }

  private static NamedPipeClientStream ConnectToApp(string userData, bool launch) {
    // With launch, 24 attempts are made; without it, only one.
    return ConnectToApp(userData, launch, launch ? 24 : 1);
  }

  private static NamedPipeClientStream ConnectToApp(string userData, bool launch, int attempts) {
    // The pipe name is derived from the lower-cased full path: the first 24 hex characters of its
    // SHA-256 hash. A folder spelled with different letter case therefore maps to the same pipe.
    var name = "oblaro-ask-" + Sha256(userData.ToLowerInvariant()).Substring(0, 24);
    for (var attempt = 0; attempt < attempts; attempt++) {
      var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
      try {
        // The first attempt waits 500 ms and later ones 250 ms.
        pipe.Connect(attempt == 0 ? 500 : 250);
      } catch {
        pipe.Dispose();
        // A single attempt without launch returns null at once, without sleeping.
        if (!launch && attempts <= 1) return null;
        // The app is started only after the first failure; later attempts just wait for it to
        // create the pipe.
        if (launch && attempt == 0) LaunchOblaro(String.Empty);
        Thread.Sleep(250);
        continue;
      }
      // A server that fails the process-path check throws oblaro_untrusted instead of being
      // retried.
      if (TrustedPipeServer(pipe)) return pipe;
      pipe.Dispose();
      throw new IOException("oblaro_untrusted");
    }
    return null;
  }

  /// <summary>
  /// Compares the pipe server's executable path with Oblaro.exe next to this host,
  /// case-insensitively after normalising both paths. If that file does not exist, the check
  /// returns true without looking; any failed system call returns false.
  /// </summary>
  private static bool TrustedPipeServer(NamedPipeClientStream client) {
    var expectedPath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "Oblaro.exe");
    if (!File.Exists(expectedPath)) return true;
    uint processId;
    if (!GetNamedPipeServerProcessId(client.SafePipeHandle.DangerousGetHandle(), out processId)) return false;
    var process = OpenProcess(0x1000, false, processId);
    if (process == IntPtr.Zero) return false;
    try {
      var path = new StringBuilder(1024);
      var size = (uint)path.Capacity;
      // size goes in as the buffer's capacity and comes back as the number of characters written,
      // which is used to slice the path.
      if (!QueryFullProcessImageName(process, 0, path, ref size)) return false;
      return string.Equals(Path.GetFullPath(path.ToString(0, (int)size)), Path.GetFullPath(expectedPath), StringComparison.OrdinalIgnoreCase);
    } finally {
      // Closes the process handle on every path once OpenProcess has succeeded.
      CloseHandle(process);
    }
  }

  /// <summary>
  /// Starts Oblaro.exe from the host's own folder without a window. A failure to start throws, and
  /// in host mode that becomes the error reply from Main.
  /// </summary>
  private static void LaunchOblaro(string arguments) {
    var executable = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "Oblaro.exe");
    Process.Start(new ProcessStartInfo { FileName = executable, Arguments = arguments, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
  }

  /// <summary>
  /// The 4-byte prefix is read in the machine's native byte order. Lengths from 2 (the size of
  /// "{}") up to MaxMessageBytes are accepted, and the payload must deserialize as a JSON object.
  /// </summary>
  private static Dictionary<string, object> ReadMessage(Stream input) {
    var prefix = ReadExactly(input, 4);
    var length = BitConverter.ToInt32(prefix, 0);
    if (length < 2 || length > MaxMessageBytes) throw new InvalidDataException("invalid_length");
    var payload = ReadExactly(input, length);
    return Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
  }

  /// <summary>
  /// A null message, a missing key or a null value all give an empty string. Any other value is
  /// converted to text, so the number 3 becomes "3".
  /// </summary>
  private static string Value(Dictionary<string, object> message, string key) {
    object result;
    if (message == null || !message.TryGetValue(key, out result) || result == null) return string.Empty;
    return Convert.ToString(result);
  }

  private static string CleanText(string value, int maximum) {
    // CRLF pairs are turned into single newlines before trimming, and the limit is measured after
    // that.
    var text = (value ?? string.Empty).Replace("\r\n", "\n").Trim();
    if (text.Length > maximum) {
      return text.Substring(0, maximum);
    }
    return text;
  }

  private static bool IsSafeImageDataUrl(string value) {
    // Accepts a non-empty value within the length limit whose prefix names base64 PNG, JPEG or
    // WebP data; the rest of the string is passed on unchanged.
    if (string.IsNullOrEmpty(value) || value.Length > 4193280) return false;
    return value.StartsWith("data:image/png;base64,", StringComparison.Ordinal)
      || value.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal)
      || value.StartsWith("data:image/webp;base64,", StringComparison.Ordinal);
  }

  /// <summary>
  /// Returns an empty string for anything that is not an absolute http or https URL. Otherwise it
  /// drops user info and the fragment, and the query unless keepQuery is set, then cuts the result
  /// to 2000 characters.
  /// </summary>
  private static string SanitizeUrl(string raw, bool keepQuery) {
    Uri parsed;
    if (!Uri.TryCreate(raw, UriKind.Absolute, out parsed)) return string.Empty;
    // The comparison is case-sensitive, but Uri reports schemes in lower case, so a scheme typed
    // in upper case also passes.
    if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) return string.Empty;
    var builder = new UriBuilder(parsed) {
      UserName = string.Empty,
      Password = string.Empty,
      Query = keepQuery ? parsed.Query.TrimStart('?') : string.Empty,
      Fragment = string.Empty,
    };
    var value = builder.Uri.AbsoluteUri;
    return value.Length > 2000 ? value.Substring(0, 2000) : value;
  }

  /// <summary>
  /// Produces 64 lower-case hex characters, two per hash byte.
  /// </summary>
  private static string Sha256(string value) {
    using (var sha = SHA256.Create()) {
      var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
      var text = new StringBuilder(bytes.Length * 2);
      foreach (var item in bytes) text.Append(item.ToString("x2"));
      return text.ToString();
    }
  }

  /// <summary>
  /// Loops because a single Read may return fewer bytes than asked for. A return of zero means the
  /// stream has ended and raises EndOfStreamException, which RunBridge treats as the browser
  /// disconnecting.
  /// </summary>
  private static byte[] ReadExactly(Stream input, int length) {
    var buffer = new byte[length];
    var offset = 0;
    while (offset < length) {
      var read = input.Read(buffer, offset, length - offset);
      if (read <= 0) throw new EndOfStreamException("missing_payload");
      offset += read;
    }
    return buffer;
  }

  /// <summary>
  /// The size is checked before the lock is taken, so an oversized value throws without writing any
  /// partial frame.
  /// </summary>
  private static void WriteFrame(object value) {
    var payload = Encoding.UTF8.GetBytes(Json.Serialize(value));
    if (payload.Length > MaxMessageBytes) throw new InvalidDataException("response_too_large");
    lock (OutputLock) {
      var output = Console.OpenStandardOutput();
      var prefix = BitConverter.GetBytes(payload.Length);
      output.Write(prefix, 0, prefix.Length);
      output.Write(payload, 0, payload.Length);
      output.Flush();
    }
  }

  /// <summary>
  /// Lets a caller write a reply and return its exit code in a single statement.
  /// </summary>
  private static int Reply(Dictionary<string, object> value, int exitCode) {
    WriteFrame(value);
    return exitCode;
  }

}

/// <summary>
/// Reads one JSON line holding script, cwd and timeout_ms, checks those values, and places this
/// process in a job that kills its members when the job closes. It then runs the script in
/// PowerShell, printing a "running" line every two seconds and finally one result line.
/// </summary>
internal static class ComputerCommand {
  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern IntPtr CreateJobObject(IntPtr attributes, string name);

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimits limits, uint size);

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

  [StructLayout(LayoutKind.Sequential)]
  private struct IoCounters {
    public ulong ReadOps;
    public ulong WriteOps;
    public ulong OtherOps;
    public ulong ReadBytes;
    public ulong WriteBytes;
    public ulong OtherBytes;
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct BasicLimits {
    public long ProcessTime;
    public long JobTime;
    public uint Flags;
    public UIntPtr MinWorkingSet;
    public UIntPtr MaxWorkingSet;
    public uint ActiveProcesses;
    public UIntPtr Affinity;
    public uint Priority;
    public uint Scheduling;
  }

  /// <summary>
  /// Marshalled by reference with its own Marshal.SizeOf, so the field order and sizes must match
  /// the native extended-limit structure; only Basic.Flags is set.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct ExtendedLimits {
    public BasicLimits Basic;
    public IoCounters Io;
    public UIntPtr ProcessMemory;
    public UIntPtr JobMemory;
    public UIntPtr PeakProcessMemory;
    public UIntPtr PeakJobMemory;
  }

  /// <summary>
  /// A missing key gives an empty string.
  /// </summary>
  private static string Text(Dictionary<string, object> request, string key) {
    object value;
    return request.TryGetValue(key, out value) ? Convert.ToString(value) : "";
  }

  internal static int Run() {
    var serializer = new JavaScriptSerializer { MaxJsonLength = 900000 };
    Console.InputEncoding = new UTF8Encoding(false);
    Console.OutputEncoding = new UTF8Encoding(false);
    try {
      var line = new StringBuilder();
      // Reads characters up to a newline or the end of input, failing once 48000 characters have
      // been collected.
      for (int code; (code = Console.In.Read()) != -1 && code != 10; line.Append((char)code)) if (line.Length >= 48000) throw new InvalidOperationException("command_too_large");
      var request = serializer.Deserialize<Dictionary<string,object>>(line.ToString());
      var script = Text(request, "script");
      var cwd = Text(request, "cwd");
      int timeout;
      if (string.IsNullOrWhiteSpace(script) || script.Length > 8000 || script.IndexOf('\0') >= 0) throw new InvalidOperationException("invalid_script");
      // timeout_ms must parse as a whole number from 1000 to 3600000. The JSON number 5000 passes
      // as "5000", while 1.5 fails to parse.
      if (!int.TryParse(Text(request, "timeout_ms"), out timeout) || timeout < 1000 || timeout > 3600000) throw new InvalidOperationException("invalid_timeout");
      // A blank cwd falls back to the user profile folder; any other value must be an existing
      // rooted path.
      if (string.IsNullOrWhiteSpace(cwd)) cwd = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      if (!Path.IsPathRooted(cwd) || !Directory.Exists(cwd)) throw new InvalidOperationException("invalid_working_directory");
      cwd = Path.GetFullPath(cwd);
      var job = CreateJobObject(IntPtr.Zero, null);
      const uint KillOnJobClose = 0x00002000;
      var limits = new ExtendedLimits { Basic = new BasicLimits { Flags = KillOnJobClose } };
      // This process joins the job itself, so the PowerShell child it starts joins it as well.
      // With KillOnJobClose set, the script and its descendants end when this process exits and
      // the job handle closes.
      if (job == IntPtr.Zero || !SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf(typeof(ExtendedLimits))) || !AssignProcessToJobObject(job, Process.GetCurrentProcess().Handle)) throw new InvalidOperationException("command_job_unavailable");
      // Any end of standard input, meaning the caller closed it, exits with 125, and through the
      // job that also stops the script.
      var stdin = new Thread(delegate() { try { while (Console.In.Read() != -1) {} } catch {} finally { Environment.Exit(125); } }){IsBackground=true};
      stdin.Start();
      // Hides progress output, makes console output UTF-8, and turns errors into terminating ones
      // before the user script runs.
      var powerShellPrelude = "$ProgressPreference = 'SilentlyContinue'; "
        + "[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false); "
        + "$OutputEncoding = [Console]::OutputEncoding; $ErrorActionPreference = 'Stop';\n";
      // -EncodedCommand takes base64 of UTF-16LE text, which is why Encoding.Unicode is used; the
      // script then needs no command-line quoting.
      var startInfo = new ProcessStartInfo { FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
        Arguments = "-NoLogo -NoProfile -NonInteractive -OutputFormat Text -EncodedCommand "
          + Convert.ToBase64String(Encoding.Unicode.GetBytes(powerShellPrelude + script)),
        WorkingDirectory = cwd, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
        RedirectStandardOutput = true, RedirectStandardError = true,
        StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false) };
      // The keys are copied into a list first because the collection cannot be changed while it is
      // being enumerated. This removes the OBLARO_, ELECTRON_ and NODE_OPTIONS variables from the
      // child's environment.
      foreach (var key in new List<string>(startInfo.EnvironmentVariables.Keys.CastStrings())) if (key.StartsWith("OBLARO_", StringComparison.OrdinalIgnoreCase) || key.StartsWith("ELECTRON_", StringComparison.OrdinalIgnoreCase) || key.Equals("NODE_OPTIONS", StringComparison.OrdinalIgnoreCase)) startInfo.EnvironmentVariables.Remove(key);
      var standardOutput = new StringBuilder(); var standardError = new StringBuilder(); var truncated = false; var outputLock = new object();
      using (var process = new Process { StartInfo = startInfo }) {
        if (!process.Start()) throw new InvalidOperationException("command_start_failed");
        // Encoded script contains its complete inputs, so no state-holding stdin
        // channel remains open; a tool that waits for stdin sees immediate EOF.
        process.StandardInput.Close();
        // Reads raw bytes and decodes them with a stateful decoder, so a multi-byte character
        // split across two reads still decodes correctly. Each buffer stops at 64000 characters;
        // text dropped past that, or a read error, sets truncated.
        Func<StreamReader, StringBuilder, Thread> copy = delegate(StreamReader reader, StringBuilder buffer) {
          var thread = new Thread(delegate() { try { var bytes = new byte[4096]; var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
              var decoder = new UTF8Encoding(false).GetDecoder();
              for (int count; (count = reader.BaseStream.Read(bytes, 0, bytes.Length)) > 0;) { count = decoder.GetChars(bytes,0,count,chars,0,false); lock (outputLock) { long remaining = 64000 - buffer.Length; if (count > remaining) truncated = true; if (remaining > 0) buffer.Append(chars, 0, (int)Math.Min(remaining, count)); } } } catch { lock (outputLock) truncated = true; } }){IsBackground=true};
          thread.Start(); return thread;
        };
        var outputCopy = copy(process.StandardOutput, standardOutput); var errorCopy = copy(process.StandardError, standardError);
        var watch = Stopwatch.StartNew(); bool completed = false;
        // Each wait lasts up to 2 seconds, or whatever time is left, and at least 1 ms. When a
        // wait ends without exit, a running line is printed with all output collected so far.
        while (watch.ElapsedMilliseconds < timeout) {
          if (process.WaitForExit((int)Math.Max(1, Math.Min(2000, timeout - watch.ElapsedMilliseconds)))) { completed = true; break; }
          lock (outputLock) {
            Console.WriteLine(serializer.Serialize(new { status = "running", elapsed_seconds = (int)watch.Elapsed.TotalSeconds,
              stdout = standardOutput.ToString(), stderr = standardError.ToString(), truncated }));
            Console.Out.Flush();
          }
        }
        // After the process exits, each copy thread gets 500 ms to drain; one still running marks
        // the output as truncated.
        if (completed) { if (!outputCopy.Join(500) || !errorCopy.Join(500)) lock (outputLock) truncated = true; }
        lock (outputLock) {
          // ok is true only when the process finished with exit code 0. On timeout exit_code is
          // null, and nothing here kills PowerShell: it ends when this process exits and the job
          // closes.
          Console.WriteLine(serializer.Serialize(new { ok = completed && process.ExitCode == 0,
            exit_code = completed ? (int?)process.ExitCode : null, timed_out = !completed, stdout = standardOutput.ToString(), stderr = standardError.ToString(), truncated, working_directory = cwd,
            error = completed ? (process.ExitCode == 0 ? null : "PowerShell a terminé avec une erreur.") : "Délai dépassé ; les processus de cette commande sont arrêtés. Vérifiez ses effets avant de réessayer." }));
          Console.Out.Flush();
        }
      }
      // Every failure, including invalid input, prints the same fixed JSON line and returns 1.
      return 0;
    } catch { Console.WriteLine("{\"ok\":false,\"error\":\"Le processus de commande Windows ne peut pas démarrer. Vérifiez le dossier et la mise à jour Oblaro.\"}"); Console.Out.Flush(); return 1; }
  }

  /// <summary>
  /// Lets the non-generic Keys collection be copied into a List&lt;string&gt;.
  /// </summary>
  private static IEnumerable<string> CastStrings(this System.Collections.ICollection values) { foreach (string value in values) yield return value; }
}

/// <summary>
/// Prints one JSON line with the process id, name, executable path and title of the window in the
/// foreground, or a fixed failure line.
/// </summary>
internal static class ForegroundApp {
  [DllImport("user32.dll")]
  private static extern IntPtr GetForegroundWindow();

  [DllImport("user32.dll", SetLastError = true)]
  private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

  [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern int GetWindowText(IntPtr window, StringBuilder text, int maximum);

  internal static int Run() {
    var serializer = new JavaScriptSerializer();
    Console.OutputEncoding = new UTF8Encoding(false);
    try {
      var window = GetForegroundWindow();
      uint processId;
      // No foreground window, or no owning process id, counts as a failure.
      if (window == IntPtr.Zero || GetWindowThreadProcessId(window, out processId) == 0 || processId == 0) throw new InvalidOperationException("no_foreground_window");
      var title = new StringBuilder(512);
      // The return value is the number of characters copied, with at most 511 fitting in this
      // buffer; Math.Max below keeps a failure value of zero from producing a negative slice.
      var length = GetWindowText(window, title, title.Capacity);
      using (var process = Process.GetProcessById((int)processId)) {
        Console.WriteLine(serializer.Serialize(new { ok = true, process_id = processId, process_name = process.ProcessName,
          path = process.MainModule.FileName, title = title.ToString(0, Math.Max(0, length)) }));
      }
      Console.Out.Flush();
      return 0;
    } catch { Console.WriteLine(serializer.Serialize(new { ok = false, error = "Aucune application au premier plan ne peut être lue." })); Console.Out.Flush(); return 1; }
  }
}

}
