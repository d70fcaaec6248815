/*
 * Finds installed games, keeps user preferences, parses pairing input, streams telemetry packets
 * to a phone over UDP, and installs or undoes a telemetry plugin in a game folder. Discovery
 * produces game roots. TruckPlugin checks the embedded plugin DLL against a fixed SHA-256, then
 * copies it into the root's plugins folder; before replacing the DLL it writes a ScsReceipt so
 * Restore can bring back the earlier file. ConnectSession runs one background thread that reads
 * packets from a source and sends only changed ones to the phone endpoint, and callers read its
 * status as a copy taken under a lock. Files supplies hashing, the check that refuses linked
 * folders, and the write-to-temp-then-replace pattern that the plugin code relies on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Weltaro.Connect {
  public static class Discovery {
    /// <summary>
    /// Probes every library, after removing case-insensitive duplicates, under
    /// steamapps\common\&lt;folder&gt; for each game. Only a path that ValidRoot accepts is
    /// recorded, and a later library overwrites an earlier match for the same game id.
    /// </summary>
    public static Dictionary<string, string> FromLibraries(IEnumerable<string> libraries) {
      var found = new Dictionary<string, string>();
      foreach (var library in libraries.Distinct(StringComparer.OrdinalIgnoreCase)) foreach (var game in Game.All) foreach (var folder in game.Folders) {
        var path = Path.Combine(library, "steamapps", "common", folder);
        if (game.ValidRoot(path)) found[game.Id] = Path.GetFullPath(path);
      }
      return found;
    }

    /// <summary>
    /// Results come from three sources in order: Steam libraries, then registry uninstall entries,
    /// then Epic manifests. Each source writes found[game.Id], so for the same game an Epic match
    /// replaces an uninstall-entry match, which replaces a Steam match.
    /// </summary>
    public static Dictionary<string, string> Installed() {
      var libraries = new List<string>();
      using (var steam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")) {
        var path = steam == null ? null : steam.GetValue("SteamPath") as string;
        if (!String.IsNullOrEmpty(path)) libraries.Add(path);
      }
      var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
      if (Directory.Exists(fallback)) libraries.Add(fallback);
      // Loops over a snapshot because the list grows inside the loop. Only the initial Steam roots
      // have their libraryfolders.vdf read; paths added from it are not scanned for further VDF
      // files.
      foreach (var steamPath in libraries.ToArray()) {
        var file = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
        try {
          // Files of 1 MiB or more are skipped. The regex takes every "path" "value" pair from the
          // text without parsing the VDF structure.
          if (File.Exists(file) && new FileInfo(file).Length < 1048576) foreach (Match match in Regex.Matches(File.ReadAllText(file), "\"path\"\\s*\"([^\"]+)\"")) {
            // VDF doubles its backslashes, so a stored value like D:\\Games becomes D:\Games here.
            var path = match.Groups[1].Value.Replace(@"\\", @"\");
            // Relative or missing paths are dropped. Repeats are allowed here and are removed by
            // Distinct in FromLibraries.
            if (Path.IsPathRooted(path) && Directory.Exists(path)) libraries.Add(path);
          }
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
      }
      var found = FromLibraries(libraries);
      // Registry is only a hint for healthy games; disk proof remains mandatory.
      var roots = new[] {
        Tuple.Create(RegistryHive.CurrentUser, RegistryView.Registry64),
        Tuple.Create(RegistryHive.CurrentUser, RegistryView.Registry32),
        Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry64),
        Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry32)
      };
      // Reads both the 64-bit and 32-bit views of both hives. An entry seen through two views just
      // writes the same result twice.
      foreach (var root in roots) using (var hive = RegistryKey.OpenBaseKey(root.Item1, root.Item2))
      using (var uninstall = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall")) {
        if (uninstall == null) continue;
        foreach (var name in uninstall.GetSubKeyNames()) using (var app = uninstall.OpenSubKey(name)) {
          if (app == null) continue;
          var title = app.GetValue("DisplayName") as string;
          var location = app.GetValue("InstallLocation") as string;
          if (title == null || location == null) continue;
          // A game matches only when the display title starts with its name (case-insensitive) and
          // ValidRoot accepts the install location.
          foreach (var game in Game.All) if (title.StartsWith(game.Name, StringComparison.OrdinalIgnoreCase) && game.ValidRoot(location)) found[game.Id] = Path.GetFullPath(location);
        }
      }
      var epic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
      if (Directory.Exists(epic)) foreach (var file in Directory.GetFiles(epic, "*.item")) {
        try {
          if (new FileInfo(file).Length > 1048576) continue;
          // Malformed JSON raises ArgumentException, which is caught below, so one bad manifest
          // does not stop the rest from being scanned.
          var item = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
          object location;
          if (!item.TryGetValue("InstallLocation", out location) || !(location is string)) continue;
          // The manifest names no game here, so every game is tried against the location and
          // ValidRoot alone decides.
          foreach (var game in Game.All) if (game.ValidRoot((string)location)) found[game.Id] = Path.GetFullPath((string)location);
        } catch (ArgumentException) { } catch (IOException) { } catch (UnauthorizedAccessException) { }
      }
      return found;
    }

    /// <summary>
    /// Keeps IPv4 addresses of interfaces that are up and not loopback. An address is dropped when
    /// Wire.PrivateAddress, with loopback disallowed, throws ArgumentException for it. Distinct
    /// removes addresses reported by several interfaces.
    /// </summary>
    public static string[] Interfaces() {
      return NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
        .Select(a => a.Address.ToString())
        .Where(a => { try { Wire.PrivateAddress(a, false); return true; } catch (ArgumentException) { return false; } })
        .Distinct().ToArray();
    }
  }

  /// <summary>
  /// Serialized through its public fields by JavaScriptSerializer. The field initializers are the
  /// defaults used whenever loading fails.
  /// </summary>
  public sealed class Preferences {
    public string Language = "en";
    public string GameId = "ets2";
    public string Phone = "";
    public string Console = "";
    public string Interface = "";
    public int Port = 53000;
    public bool Tray = false;
    public Dictionary<string, string> GameRoots = new Dictionary<string, string>();
    public static string DataDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELTARO Connect"); } }
    /// <summary>
    /// Returns defaults when the file is missing, 64 KiB or larger, unreadable, malformed, names an
    /// unknown GameId, or has a port outside 1..65535. Any language other than "es" becomes "en",
    /// and a missing GameRoots becomes an empty map.
    /// </summary>
    public static Preferences Load(string file) {
      try {
        if (File.Exists(file) && new FileInfo(file).Length < 65536) {
          var loaded = new JavaScriptSerializer().Deserialize<Preferences>(File.ReadAllText(file));
          if (loaded != null && Game.Find(loaded.GameId) != null && loaded.Port > 0 && loaded.Port < 65536) {
            loaded.Language = loaded.Language == "es" ? "es" : "en";
            loaded.GameRoots = loaded.GameRoots ?? new Dictionary<string, string>();
            return loaded;
          }
        }
      } catch (ArgumentException) { } catch (IOException) { } catch (UnauthorizedAccessException) { }
      return new Preferences();
    }
    /// <summary>
    /// Writes to a uniquely named temp file next to the target, then swaps it in with File.Replace,
    /// or with Move when there is no target yet. Readers therefore see either the old file or the
    /// complete new one, and the finally block removes the temp file if the swap failed.
    /// </summary>
    public void Save(string file) {
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
      try {
        File.WriteAllText(temp, new JavaScriptSerializer().Serialize(this));
        if (File.Exists(file)) File.Replace(temp, file, null);
        else File.Move(temp, file);
      } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
  }

  public sealed class PairTarget {
    public string Phone;
    public string GameId;
    public int Port;
    public static PairTarget Parse(string input, Game game, int defaultPort) {
      // The length cap applies before any parsing.
      if (input == null || input.Length > 2048) throw new ArgumentException("pair-address");
      var target = new PairTarget { GameId = game.Id, Port = defaultPort };
      Uri uri;
      if (Uri.TryCreate(input.Trim(), UriKind.Absolute, out uri) && uri.Scheme == "weltaro-connect") {
        // The host must be exactly "pair" with no user info. Anything else in this scheme is
        // rejected rather than treated as a bare address.
        if (uri.Host != "pair" || !String.IsNullOrEmpty(uri.UserInfo)) throw new ArgumentException("pair-address");
        var q = HttpUtility.ParseQueryString(uri.Query);
        target.Phone = q["phone"];
        // The game parameter is optional, but an unknown id is rejected instead of falling back to
        // the default game.
        if (q["game"] != null) { if (Game.Find(q["game"]) == null) throw new ArgumentException("pair-game"); target.GameId = q["game"]; }
        // A non-numeric port is rejected here. A numeric port that is out of range is caught by
        // the check after the address is resolved.
        if (q["port"] != null && !Int32.TryParse(q["port"], out target.Port)) throw new ArgumentException("pair-port");
      } else {
        // uri is null when TryCreate failed. Other schemes, URLs with user info, and unparsable
        // input all use the whole trimmed string.
        if (uri != null && (uri.Scheme == "http" || uri.Scheme == "https") && String.IsNullOrEmpty(uri.UserInfo)) target.Phone = uri.Host;
        else target.Phone = input.Trim();
      }
      // Stores the canonical text of the resolved IPAddress instead of the raw input.
      target.Phone = Wire.PrivateAddress(target.Phone, false).ToString();
      if (target.Port < 1 || target.Port > 65535) throw new ArgumentException("pair-port");
      return target;
    }
  }

  /// <summary>
  /// The code here sets State to idle, waiting, sending, stale, error or stopped. Packets and Bytes
  /// count up from each Start, Rate is packets per second over roughly the last second, and
  /// LastData stays MinValue until the first send.
  /// </summary>
  public sealed class SessionStatus {
    public string State = "idle", Error;
    public long Packets, Bytes;
    public int Rate;
    public DateTime LastData;
  }

  public sealed class ConnectSession : IDisposable {
    readonly object gate = new object();
    SessionStatus status = new SessionStatus();
    Thread thread;
    /// <summary>
    /// Volatile so the worker thread sees Stop's flag without taking the lock.
    /// </summary>
    volatile bool stopping;
    /// <summary>
    /// Copies every field under the lock, so the caller gets values that belong together and that
    /// the worker cannot change afterwards.
    /// </summary>
    public SessionStatus Status { get { lock (gate) return new SessionStatus { State = status.State, Error = status.Error, Packets = status.Packets, Bytes = status.Bytes, Rate = status.Rate, LastData = status.LastData }; } }
    /// <summary>
    /// A null on either side counts as different, so the first packet after a (re)start is always
    /// sent.
    /// </summary>
    static bool Same(byte[] a, byte[] b) {
      if (a == null || b == null || a.Length != b.Length) return false;
      for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
      return true;
    }
    /// <summary>
    /// Stops any earlier worker and resolves the endpoint before a thread exists, so a bad address
    /// throws to the caller. The worker asks running() at most every 0.5 s. While the game is not
    /// running it drops the source and sleeps 150 ms; otherwise it creates the source when needed,
    /// reads, sends changed packets and sleeps about 16 ms.
    /// </summary>
    public void Start(Game game, string phone, int port, Func<ISource> sourceFactory, Func<bool> running, bool allowLoopback = false) {
      Stop();
      var target = new IPEndPoint(Wire.PrivateAddress(phone, allowLoopback), port);
      if (port < 1 || port > 65535) throw new ArgumentException("pair-port");
      // A fresh status resets the counters for each session.
      lock (gate) status = new SessionStatus { State = "waiting" };
      stopping = false;
      thread = new Thread(delegate() {
        ISource source = null;
        byte[] previous = null;
        // Starting at now gives a new source 2 seconds to produce data before it is recycled.
        DateTime lastWrite = DateTime.UtcNow;
        DateTime lastRate = DateTime.UtcNow;
        int count = 0;
        // MinValue forces running() to be called on the first pass.
        DateTime lastRun = DateTime.MinValue;
        bool isRunning = false;
        try {
          using (var sender = new UdpClient()) while (!stopping) {
            try {
              if ((DateTime.UtcNow - lastRun).TotalSeconds >= 0.5) { isRunning = running(); lastRun = DateTime.UtcNow; }
              if (!isRunning) {
                if (source != null) source.Dispose();
                // Shows "stale" if this session has sent anything before, otherwise "waiting".
                source = null; lock (gate) { status.State = status.Packets > 0 ? "stale" : "waiting"; status.Rate = 0; }
                Thread.Sleep(150); continue;
              }
              if (source == null) source = sourceFactory();
              var packet = source.Read();
              DateTime now = DateTime.UtcNow;
              // Identical consecutive packets are not resent. previous is a clone, so the
              // comparison still works if the source reuses its buffer.
              if (packet != null && !Same(previous, packet)) {
                sender.Send(packet, packet.Length, target); previous = (byte[])packet.Clone(); lastWrite = now; count++;
                lock (gate) { status.Packets++; status.Bytes += packet.Length; status.LastData = now; status.State = "sending"; status.Error = null; }
              }
              // Rate is the count divided by the elapsed time, rounded. For example, 60 packets in
              // 1.02 s gives Math.Round(58.8) = 59.
              if ((now - lastRate).TotalSeconds >= 1) { lock (gate) status.Rate = (int)Math.Round(count / (now - lastRate).TotalSeconds); count = 0; lastRate = now; }
              // After 2 s without a new packet, the source is disposed and the factory makes a new
              // one on the next pass. Resetting lastWrite limits this to once every 2 s.
              if ((now - lastWrite).TotalSeconds >= 2) { source.Dispose(); source = null; lastWrite = now; }
              // After 2 s without data, "stale" replaces "sending", but only once some data has
              // flowed.
              lock (gate) if (status.LastData != DateTime.MinValue && (now - status.LastData).TotalSeconds >= 2) { status.State = "stale"; status.Rate = 0; }
              Thread.Sleep(16);
            } catch (FileNotFoundException) {
              if (source != null) source.Dispose(); source = null;
              lock (gate) { status.State = status.Packets > 0 ? "stale" : "waiting"; status.Rate = 0; }
              Thread.Sleep(250);
            }
          }
        } catch (Exception ex) { lock (gate) { status.State = "error"; status.Error = ex.Message; status.Rate = 0; } }
        finally { if (source != null) source.Dispose(); }
      });
      thread.IsBackground = true; thread.Name = "WELTARO telemetry"; thread.Start();
    }
    /// <summary>
    /// Waits up to 2.5 s for the worker, then drops the thread reference whether or not it has
    /// ended. A session that was never started stays "idle".
    /// </summary>
    public void Stop() {
      stopping = true;
      if (thread != null) { thread.Join(2500); thread = null; }
      lock (gate) { if (status.State != "idle") status.State = "stopped"; status.Rate = 0; }
    }
    public void Dispose() { Stop(); }
  }

  public static class Files {
    /// <summary>
    /// Produces 64 lowercase hex characters, the same form as TruckPlugin.Sha256 and the pattern
    /// Restore checks.
    /// </summary>
    public static string Hash(string path) { using (var f = File.OpenRead(path)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant(); }
    public static string Hash(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Adding a separator to the root means C:\Game does not contain C:\Games\x. A file equal to
    /// the root itself returns false.
    /// </summary>
    public static bool Within(string file, string root) {
      return Path.GetFullPath(file).StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Walks from the full path up to the drive root and throws on any existing part marked as a
    /// reparse point, such as a junction or symbolic link. Parts that do not exist are skipped, so
    /// targets that are not yet created can be checked; the loop ends when GetDirectoryName returns
    /// null at the root.
    /// </summary>
    public static void NoLinks(string path) {
      var current = Path.GetFullPath(path);
      while (!String.IsNullOrEmpty(current)) {
        if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("linked-folder");
        current = Path.GetDirectoryName(current);
      }
    }
    /// <summary>
    /// Uses the same temp-then-Replace swap as Preferences.Save, but first refuses linked paths.
    /// </summary>
    public static void Atomic(string file, byte[] data) {
      NoLinks(file);
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      var temp = file + ".weltaro-" + Guid.NewGuid().ToString("N") + ".tmp";
      try {
        File.WriteAllBytes(temp, data);
        if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
      } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public static void Json(string file, object value) { Atomic(file, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value))); }
    /// <summary>
    /// Reading FileInfo.Length throws for a missing file. The 2 MiB cap applies before the text is
    /// read.
    /// </summary>
    public static T Read<T>(string file) {
      if (new FileInfo(file).Length > 2097152) throw new InvalidDataException("file-size");
      return new JavaScriptSerializer().Deserialize<T>(File.ReadAllText(file));
    }
  }

  /// <summary>
  /// Written next to the plugin before the DLL is replaced. A null PreviousHash means no earlier
  /// DLL existed. BackupFile embeds that hash, and CreatedDirectory tells Restore it may remove the
  /// plugins folder.
  /// </summary>
  public sealed class ScsReceipt { public string GameId, InstalledHash, PreviousHash, BackupFile; public bool CreatedDirectory; }
  public static class TruckPlugin {
    public const string Sha256 = "1d03dbc7a975e72203c60a7b9998021ceb8800b836bf28a131279979ad386cd4";
    /// <summary>
    /// Fails when the resource is missing or its bytes do not hash to Sha256, so Install never
    /// receives other content from here.
    /// </summary>
    public static byte[] Embedded() {
      using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("scs-telemetry.dll")) {
        if (stream == null) throw new InvalidDataException("plugin-resource");
        using (var buffer = new MemoryStream()) { stream.CopyTo(buffer); var data = buffer.ToArray(); if (Files.Hash(data) != Sha256) throw new InvalidDataException("plugin-hash"); return data; }
      }
    }
    /// <summary>
    /// Requires a truck game with a valid root and refuses a linked root before building the
    /// bin\win_x64\plugins path.
    /// </summary>
    static string DirectoryFor(Game game, string root) {
      if (game == null || !game.Truck || !game.ValidRoot(root)) throw new ArgumentException("game-folder");
      root = Path.GetFullPath(root); Files.NoLinks(root);
      return Path.Combine(root, "bin", "win_x64", "plugins");
    }
    /// <summary>
    /// Never throws: returns true only when the DLL exists and has the expected hash. Unlike
    /// Install, it does not check for links or the Truck flag.
    /// </summary>
    public static bool Present(Game game, string root) {
      if (!game.ValidRoot(root)) return false;
      var file = Path.Combine(root, "bin", "win_x64", "plugins", "scs-telemetry.dll");
      try { return File.Exists(file) && Files.Hash(file) == Sha256; } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Returns false when the expected DLL is already in place and true after writing it. The
    /// receipt is written before the swap, so an interruption after the swap still leaves Restore
    /// what it needs.
    /// </summary>
    public static bool Install(Game game, string root, byte[] plugin) {
      if (Files.Hash(plugin) != Sha256) throw new InvalidDataException("plugin-hash");
      var directory = DirectoryFor(game, root);
      Files.NoLinks(directory);
      // Captured before CreateDirectory, so the receipt records whether this install made the
      // folder.
      bool created = !Directory.Exists(directory);
      Directory.CreateDirectory(directory);
      var file = Path.Combine(directory, "scs-telemetry.dll");
      var receipt = Path.Combine(directory, "weltaro-connect.plugin.json");
      Files.NoLinks(file); Files.NoLinks(receipt);
      // An already-matching DLL returns early and keeps any existing receipt.
      if (File.Exists(file) && Files.Hash(file) == Sha256) return false;
      // A receipt next to a DLL that no longer matches means the file changed after an earlier
      // install, so the install is refused.
      if (File.Exists(receipt)) throw new IOException("plugin-modified");
      var before = File.Exists(file) ? Files.Hash(file) : null;
      var data = new ScsReceipt { GameId = game.Id, InstalledHash = Sha256, PreviousHash = before, CreatedDirectory = created, BackupFile = before == null ? null : "scs-telemetry.before-weltaro." + before + ".dll" };
      if (before != null) {
        var backup = Path.Combine(directory, data.BackupFile); Files.NoLinks(backup);
        // The backup name contains the hash, so an existing backup with other content is a
        // conflict rather than something to overwrite.
        if (File.Exists(backup) && Files.Hash(backup) != before) throw new IOException("backup-conflict");
        if (!File.Exists(backup)) File.Copy(file, backup);
      }
      Files.Json(receipt, data);
      // If the swap fails after the new DLL landed, it is deleted when there was no earlier file,
      // or the backup is put back; the receipt is removed in either case and the original
      // exception is rethrown.
      try { Files.Atomic(file, plugin); return true; }
      catch { if (File.Exists(file) && Files.Hash(file) == Sha256) { if (before == null) File.Delete(file); else Files.Atomic(file, File.ReadAllBytes(Path.Combine(directory, data.BackupFile))); } File.Delete(receipt); throw; }
    }
    /// <summary>
    /// Returns false when there is no receipt. It refuses a receipt for another game or plugin
    /// hash, and a current DLL that is neither the plugin nor the recorded earlier file.
    /// </summary>
    public static bool Restore(Game game, string root) {
      var directory = DirectoryFor(game, root);
      var receiptPath = Path.Combine(directory, "weltaro-connect.plugin.json");
      var file = Path.Combine(directory, "scs-telemetry.dll");
      Files.NoLinks(directory); Files.NoLinks(receiptPath); Files.NoLinks(file);
      if (!File.Exists(receiptPath)) return false;
      var data = Files.Read<ScsReceipt>(receiptPath);
      if (data == null || data.GameId != game.Id || data.InstalledHash != Sha256) throw new InvalidDataException("plugin-receipt");
      if (File.Exists(file) && Files.Hash(file) != Sha256 && Files.Hash(file) != data.PreviousHash) throw new IOException("plugin-modified");
      if (data.PreviousHash != null) {
        // The hash format and the exact backup name must agree, so the receipt cannot point the
        // restore at any other file name.
        if (!Regex.IsMatch(data.PreviousHash, "^[a-f0-9]{64}$") || data.BackupFile != "scs-telemetry.before-weltaro." + data.PreviousHash + ".dll") throw new InvalidDataException("plugin-receipt");
        var backup = Path.Combine(directory, data.BackupFile); Files.NoLinks(backup);
        if (!File.Exists(backup) || Files.Hash(backup) != data.PreviousHash) throw new IOException("backup-missing");
        // The backup is deleted only after the old DLL has been written back.
        Files.Atomic(file, File.ReadAllBytes(backup)); File.Delete(backup);
      } else if (File.Exists(file)) File.Delete(file);
      File.Delete(receiptPath);
      // The folder is removed only if this install created it and it is now empty.
      if (data.CreatedDirectory && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
      return true;
    }
    /// <summary>
    /// Checks only that both files exist in the system directory, not their versions.
    /// </summary>
    public static bool RuntimePresent() { return File.Exists(Path.Combine(Environment.SystemDirectory, "msvcp140.dll")) && File.Exists(Path.Combine(Environment.SystemDirectory, "vcruntime140.dll")); }
  }

  public sealed class ConfigFile { public string Path, Backup, BeforeHash, AfterHash; }
  /// <summary>
  /// Files starts as an empty list, so a receipt built in code or deserialized without a Files
  /// entry still has a list.
  /// </summary>
  public sealed class ConfigReceipt { public string GameId; public List<ConfigFile> Files = new List<ConfigFile>(); }
}
