using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Weltaro.Connect {
/// <summary>
/// Keeps one receipt per game, setup-&lt;id&gt;.json, holding each config file's hash before and
/// after the change plus a backup copy.
/// </summary>
public sealed class ConfigJournal {
  readonly string directory;
  public ConfigJournal(string dataDirectory) { directory = Path.GetFullPath(dataDirectory); }
  string Receipt(string id) {
    if (Game.Find(id) == null) throw new ArgumentException("game-id");
    return Path.Combine(directory, "setup-" + id + ".json");
  }
  static string[] Targets(Game game, string documents) {
    var configured = game.ConfigDirectory(documents);
    if (configured == null) throw new ArgumentException("game-id");
    // WRC always targets both files; DiRT gets only the hardware settings files that already
    // exist.
    if (game.Id != "dirt2") return new[] { Path.Combine(configured, "config.json"), Path.Combine(configured, "udp", "weltaro_v1.json") };
    return new[] { Path.Combine(configured, "hardware_settings_config.xml"), Path.Combine(configured, "hardware_settings_config_vr.xml") }.Where(File.Exists).ToArray();
  }
  public bool Exists(string id) { return File.Exists(Receipt(id)); }
  public void Prepare(Game game, string documents, bool replaceDirt) {
    var targets = Targets(game, documents);
    // The first target must already exist.
    if (targets.Length == 0 || !File.Exists(targets[0])) throw new FileNotFoundException("game-config-missing");
    foreach (var file in targets) { Files.NoLinks(file); if (File.Exists(file) && new FileInfo(file).Length > 2 * 1024 * 1024) throw new InvalidDataException("file-size"); }
    var previous = File.Exists(Receipt(game.Id)) ? Files.Read<ConfigReceipt>(Receipt(game.Id)) : null;
    // If an earlier receipt still matches every file, it is kept, so its backups stay the true
    // baseline rather than already-modified files.
    var resumed = previous != null && previous.Files.Count == targets.Length && previous.Files.All(f => targets.Contains(f.Path, StringComparer.OrdinalIgnoreCase) && Current(f.Path) == f.AfterHash);
    var receipt = new ConfigReceipt { GameId = game.Id };
    var backupDir = Path.Combine(directory, "backups", Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(backupDir);
    foreach (var file in targets) {
      // Backups are numbered by position (0.bak, 1.bak) in a fresh folder per run.
      var h = Current(file); var backup = h == null ? null : Path.Combine(backupDir, receipt.Files.Count + ".bak");
      if (backup != null) File.Copy(file, backup);
      receipt.Files.Add(new ConfigFile { Path = file, Backup = backup, BeforeHash = h });
    }
    try {
      if (game.Id == "dirt2") foreach (var file in targets) Configuration.Dirt(file, "127.0.0.1", 20777, replaceDirt);
      else Configuration.Wrc(game.ConfigDirectory(documents), "127.0.0.1", 20778);
      var final = resumed ? previous : receipt;
      foreach (var f in final.Files) f.AfterHash = Current(f.Path);
      Files.Json(Receipt(game.Id), final);
    } catch { RestoreBaseline(receipt); throw; }
  }
  static string Current(string file) { return File.Exists(file) ? Files.Hash(file) : null; }
  void Validate(ConfigReceipt r, Game game, string documents) {
    var expected = Targets(game, documents);
    if (r == null || r.GameId != game.Id || r.Files.Count > 2 || r.Files.Count < 1) throw new InvalidDataException("config-receipt");
    foreach (var f in r.Files) {
      // DiRT targets depend on which files exist, so either known file name in the config folder
      // is also accepted.
      if (!expected.Contains(f.Path, StringComparer.OrdinalIgnoreCase) && !(game.Id == "dirt2" && f.Path.StartsWith(game.ConfigDirectory(documents) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && (Path.GetFileName(f.Path) == "hardware_settings_config.xml" || Path.GetFileName(f.Path) == "hardware_settings_config_vr.xml"))) throw new InvalidDataException("config-receipt");
      if (f.Backup != null && !Files.Within(f.Backup, Path.Combine(directory, "backups"))) throw new InvalidDataException("config-backup");
      Files.NoLinks(f.Path); if (f.Backup != null) Files.NoLinks(f.Backup);
    }
  }
  static void RestoreBaseline(ConfigReceipt receipt) {
    foreach (var f in receipt.Files) {
      if (f.BeforeHash == null) { if (File.Exists(f.Path)) File.Delete(f.Path); }
      else { if (!File.Exists(f.Backup) || Files.Hash(f.Backup) != f.BeforeHash) throw new IOException("backup-missing"); Files.Atomic(f.Path, File.ReadAllBytes(f.Backup)); }
    }
  }
  public bool Restore(Game game, string documents) {
    if (!Exists(game.Id)) return false;
    var receipt = Files.Read<ConfigReceipt>(Receipt(game.Id)); Validate(receipt, game, documents);
    // If any file no longer matches AfterHash, nothing is restored.
    if (receipt.Files.Any(f => Current(f.Path) != f.AfterHash)) throw new IOException("config-modified");
    foreach (var f in receipt.Files) if (f.BeforeHash != null && (!File.Exists(f.Backup) || Files.Hash(f.Backup) != f.BeforeHash)) throw new IOException("backup-missing");
    RestoreBaseline(receipt); File.Delete(Receipt(game.Id)); return true;
  }
}


/// <summary>
/// Files maps a relative name to its lowercase hex SHA-256.
/// </summary>
public sealed class InstallManifest {
  public string ProductId;
  public string Version;
  public Dictionary<string,string> Files = new Dictionary<string,string>();
}

public static class Installer {
  public const string ProductId = "0d45bc28-bb1c-4f58-907e-f26b11f30a19";
  public const string Version = "0.1.1";
  public const string Marker = ".weltaro-connect-install.json";
  public const string AppName = "WELTARO Connect.exe";
  public const string UninstallName = "Uninstall WELTARO Connect.exe";

  public static string DefaultDirectory {
    get {
      using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\WELTARO.Connect")) {
        var value = k == null ? null : k.GetValue("InstallLocation") as string;
        try { if (value != null && Own(value)) return value; } catch (IOException) { } catch (ArgumentException) { }
      }
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "WELTARO Connect");
    }
  }

  /// <summary>
  /// True only when the marker exists and names this ProductId. Read or parse errors give false.
  /// </summary>
  public static bool Own(string root) {
    try {
      var marker = Path.Combine(root, Marker);
      if (!File.Exists(marker)) return false;
      var value = Files.Read<InstallManifest>(marker); return value != null && value.ProductId == ProductId;
    }
    catch (IOException) { return false; }
    catch (ArgumentException) { return false; }
    catch (UnauthorizedAccessException) { return false; }
  }

  /// <summary>
  /// Normalizes to forward slashes, e.g. "bin\a.dll" to "bin/a.dll". Rejects absolute, dot or empty
  /// segments, trailing dot or space, device names, colons, control characters and the two reserved
  /// names.
  /// </summary>
  static string Relative(string name) {
    name = name.Replace('\\', '/');
    if (name.Length < 1 || name.Length > 180 || name.StartsWith("/")) throw new InvalidDataException("payload-path");
    foreach (var part in name.Split('/')) {
      if (part == ".." || part == "." || part.Length == 0 || part.EndsWith(" ") || part.EndsWith(".") || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException("payload-path");
    }
    if (name.IndexOf(':') >= 0 || name.Any(c => c < 32)) throw new InvalidDataException("payload-path");
    if (name == Marker || name == ".payload.json") throw new InvalidDataException("payload-path");
    return name;
  }

  static void ValidateManifest(InstallManifest plan) {
    if (plan == null || plan.ProductId != ProductId || plan.Files == null || plan.Files.Count < 1 || plan.Files.Count > 64) throw new InvalidDataException("install-manifest");
    System.Version parsed;
    if (!System.Version.TryParse(plan.Version, out parsed)) throw new InvalidDataException("install-version");
    HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var item in plan.Files) {
      var key = Relative(item.Key);
      if (!seen.Add(key) || !Regex.IsMatch(item.Value ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("install-manifest");
    }
  }

  public static void ValidateDirectory(string root) {
    root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
    Files.NoLinks(root);
    var protect = new[] { Path.GetPathRoot(root).TrimEnd(Path.DirectorySeparatorChar), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Personal), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.Windows) };
    // Paths under 8 characters, the protected folders themselves, and anything inside the Windows
    // folder are refused.
    if (root.Length < 8 || protect.Any(p => root.Equals(p, StringComparison.OrdinalIgnoreCase)) || (Environment.GetFolderPath(Environment.SpecialFolder.Windows) != "" && Files.Within(root, Environment.GetFolderPath(Environment.SpecialFolder.Windows)))) throw new IOException("install-folder");
    // A non-empty folder is accepted only if it carries this product's marker.
    if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any() && !Own(root)) throw new IOException("install-not-empty");
  }

  static bool Running(string root) {
    foreach (var process in Process.GetProcessesByName("WELTARO Connect")) using (process) {
      try { if (process.MainModule != null && string.Equals(process.MainModule.FileName, Path.Combine(root, AppName), StringComparison.OrdinalIgnoreCase)) return true; }
      catch (Win32Exception) { }
    }
    return false;
  }

  /// <summary>
  /// Extracts to a staging folder, verifies hashes, snapshots every affected file, writes, and on
  /// any failure rolls back.
  /// </summary>
  public static void Install(string root, Stream payload, string setupFile, Action<string> register) {
    root = Path.GetFullPath(root);
    ValidateDirectory(root);
    if (Running(root)) throw new IOException("app-running");
    var current = Own(root) ? Files.Read<InstallManifest>(Path.Combine(root, Marker)) : null;
    if (current != null) ValidateManifest(current);
    var parent = Path.GetDirectoryName(root);
    Directory.CreateDirectory(parent);
    var stage = Path.Combine(parent, ".weltaro-connect-stage-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(stage);
    var original = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    var changed = new List<string>();
    var hadRoot = Directory.Exists(root);
    try {
      InstallManifest plan;
      using (var z = new ZipArchive(payload, ZipArchiveMode.Read, true)) {
        var entry = z.GetEntry(".payload.json"); if (entry == null || entry.Length > 65536) throw new InvalidDataException("payload-manifest");
        using (var r = new StreamReader(entry.Open())) plan = new JavaScriptSerializer().Deserialize<InstallManifest>(r.ReadToEnd());
        ValidateManifest(plan);
        // The uninstaller must not be in the payload because it is copied from setupFile. The
        // payload version must equal Version and must include the app.
        if (plan.Files.ContainsKey(UninstallName) || plan.Version != Version || !plan.Files.ContainsKey(AppName)) throw new InvalidDataException("payload-manifest");
        if (current != null && new System.Version(current.Version) > new System.Version(plan.Version)) throw new IOException("install-downgrade");
        // Exactly one entry per listed file plus the manifest, so no unlisted entry can be
        // present.
        if (z.Entries.Count != plan.Files.Count + 1) throw new InvalidDataException("payload-count");
        long total = 0; var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in z.Entries) {
          if (item.FullName == ".payload.json") continue;
          var name = Relative(item.FullName);
          // Uses the declared Length: 32 MiB per file, 64 MiB in total.
          if (!seen.Add(name) || !plan.Files.ContainsKey(name) || (total += item.Length) > 64L * 1024 * 1024 || item.Length > 32L * 1024 * 1024) throw new InvalidDataException("payload-file");
          var output = Path.GetFullPath(Path.Combine(stage, name));
          if (!Files.Within(output, stage)) throw new InvalidDataException("payload-path");
          Directory.CreateDirectory(Path.GetDirectoryName(output));
          using (var source = item.Open()) using (var target = File.Create(output)) source.CopyTo(target);
          if (Files.Hash(output) != plan.Files[name]) throw new InvalidDataException("payload-hash");
        }
      }
      var uninstaller = Path.Combine(stage, UninstallName);
      File.Copy(setupFile, uninstaller);
      plan.Files.Add(UninstallName, Files.Hash(uninstaller));
      // Covers new files, old files and the marker, so the snapshot holds everything rollback may
      // touch.
      var names = plan.Files.Keys.Concat(current == null ? Enumerable.Empty<string>() : current.Files.Keys).Concat(new[] { Marker }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
      foreach (var name in names) {
        var target = Path.GetFullPath(Path.Combine(root, name));
        if (!Files.Within(target, root)) throw new InvalidDataException("install-path");
        Files.NoLinks(target);
        // An existing file must match the previous manifest's hash; an unknown or edited file
        // blocks the install.
        if (File.Exists(target) && name != Marker && (current == null || !current.Files.ContainsKey(name) || Files.Hash(target) != current.Files[name])) throw new IOException("install-modified");
        original[name] = File.Exists(target) ? File.ReadAllBytes(target) : null;
      }
      Directory.CreateDirectory(root);
      foreach (var item in plan.Files) { var target = Path.Combine(root, item.Key); Files.Atomic(target, File.ReadAllBytes(Path.Combine(stage, item.Key))); changed.Add(item.Key); }
      if (current != null) foreach (var name in current.Files.Keys) if (!plan.Files.ContainsKey(name)) { File.Delete(Path.Combine(root, name)); changed.Add(name); }
      Files.Json(Path.Combine(root, Marker), plan); changed.Add(Marker);
      if (register != null) register(root);
    }
    catch {
      // Restores in reverse, each name once. A null snapshot means the file was absent and is
      // deleted.
      foreach (var name in changed.AsEnumerable().Reverse().Distinct(StringComparer.OrdinalIgnoreCase)) {
        if (original[name] == null) { var target=Path.Combine(root,name); if (File.Exists(target)) File.Delete(target); }
        else Files.Atomic(Path.Combine(root, name), original[name]);
      }
      // Deepest directories first, so emptied parents can be removed after their children.
      foreach (var d in changed.Select(n => Path.GetDirectoryName(Path.Combine(root,n))).Where(d => d != root).Distinct().OrderByDescending(d => d.Length)) if (Files.Within(d, root) && Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d);
      if (!hadRoot && Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root);
      throw;
    }
    finally { if (Files.Within(stage, parent) && Path.GetFileName(stage).StartsWith(".weltaro-connect-stage-", StringComparison.Ordinal)) { Files.NoLinks(stage); if (Directory.Exists(stage)) Directory.Delete(stage, true); } }
  }

  /// <summary>
  /// Returns the files kept because their hash no longer matches the manifest.
  /// </summary>
  public static List<string> Remove(string root, Action<string> unregister) {
    root = Path.GetFullPath(root); Files.NoLinks(root);
    if (!Own(root)) throw new IOException("install-identity");
    if (Running(root)) throw new IOException("app-running");
    var plan = Files.Read<InstallManifest>(Path.Combine(root, Marker)); ValidateManifest(plan);
    foreach (var name in plan.Files.Keys) { var target=Path.GetFullPath(Path.Combine(root,name)); if (!Files.Within(target,root)) throw new InvalidDataException("install-path"); Files.NoLinks(target); }
    var retained = new List<string>();
    foreach (var item in plan.Files) { var target = Path.Combine(root, item.Key); if (File.Exists(target)) { if (Files.Hash(target) == item.Value) File.Delete(target); else retained.Add(target); } }
    if (unregister != null) unregister(root);
    // The marker is deleted only after unregister, so a throwing unregister leaves the install
    // still identifiable.
    File.Delete(Path.Combine(root, Marker));
    foreach (var d in plan.Files.Keys.Select(n => Path.GetDirectoryName(Path.Combine(root, n))).Where(d => d != root).Distinct().OrderByDescending(d => d.Length))
      if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d);
    if (!Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root);
    return retained;
  }
}
}
