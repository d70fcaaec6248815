/*
 * Fixed catalogue of the supported games, each with an id, display name, install folder name,
 * relative executable path, process names and an optional config path under Documents. Callers
 * look a game up by id, check an install root against the executable, resolve its config folder,
 * or ask whether any of its processes is running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Weltaro.Connect {
  public sealed class Game {
    public readonly string Id, Name;
    public readonly string[] Folders;
    public readonly bool Truck, Rally;
    readonly string file, config;
    readonly string[] processes;

    /// <summary>
    /// The gt7 entry has no folder or file, so its Folders is empty and ValidRoot is false. Its
    /// empty process string also gives no names, so Running is false.
    /// </summary>
    public static readonly Game[] All = {
      new Game("ac", "Assetto Corsa", "assettocorsa", @"acs.exe", "acs acs_x86"),
      new Game("acc", "Assetto Corsa Competizione", "Assetto Corsa Competizione", @"AC2\Binaries\Win64\AC2-Win64-Shipping.exe", "AC2-Win64-Shipping"),
      new Game("ams2", "Automobilista 2", "Automobilista 2", @"AMS2AVX.exe", "AMS2AVX AMS2"),
      new Game("iracing", "iRacing", "iRacing", @"iRacingSim64DX11.exe", "iRacingSim64DX11"),
      new Game("ets2", "Euro Truck Simulator 2", "Euro Truck Simulator 2", @"bin\win_x64\eurotrucks2.exe", "eurotrucks2", truck: true),
      new Game("ats", "American Truck Simulator", "American Truck Simulator", @"bin\win_x64\amtrucks.exe", "amtrucks", truck: true),
      new Game("gt7", "Gran Turismo 7", null, null, ""),
      new Game("dirt2", "DiRT Rally 2.0", "DiRT Rally 2.0", @"dirtrally2.exe", "dirtrally2", config: @"My Games\DiRT Rally 2.0\hardwaresettings"),
      new Game("eawrc", "EA SPORTS WRC", "EA SPORTS WRC", @"WRC.exe", "WRC", config: @"My Games\WRC\telemetry")
    };

    Game(string id, string name, string folder, string file, string processes, bool truck = false, string config = null) {
      // Rally is true exactly when a config path is given, which means dirt2 and eawrc.
      Id = id; Name = name; Truck = truck; Rally = config != null;
      Folders = folder == null ? new string[0] : new[] { folder };
      // Backslashes become the platform separator, so the stored paths work with Path.Combine.
      this.file = file == null ? null : file.Replace('\\', Path.DirectorySeparatorChar);
      this.config = config == null ? null : config.Replace('\\', Path.DirectorySeparatorChar);
      // Names are separated by spaces, with empty entries removed, so "acs acs_x86" gives two
      // names.
      this.processes = processes.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Returns null when no id matches.
    /// </summary>
    public static Game Find(string id) { return All.FirstOrDefault(g => g.Id == id); }

    public bool ValidRoot(string root) {
      // An ArgumentException from Path.Combine or File.Exists, for example from bad path
      // characters, is reported as false.
      try { return file != null && root != null && File.Exists(Path.Combine(root, file)); }
      catch (ArgumentException) { return false; }
    }

    public string ConfigDirectory(string documents) { return config == null ? null : Path.Combine(documents, config); }

    public bool Running() {
      foreach (var name in processes) {
        var found = Process.GetProcessesByName(name);
        // The finally block disposes every Process object from each lookup, including when true is
        // returned early.
        try { if (found.Length > 0) return true; }
        finally { foreach (var process in found) process.Dispose(); }
      }
      return false;
    }
  }
}
