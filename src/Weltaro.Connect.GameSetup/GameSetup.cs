/*
 * Command-line helper that takes exactly "--restore-scs GAME ROOT" and runs TruckPlugin.Restore.
 * It returns 0 on success, or prints the error message and returns 1.
 */
using System;

namespace Weltaro.Connect {
  public static class GameSetup {
    public static int Main(string[] args) {
      try {
        if (args.Length != 3 || args[0] != "--restore-scs") throw new ArgumentException("Use --restore-scs GAME ROOT");
        TruckPlugin.Restore(Game.Find(args[1]), args[2]);
        return 0;
      } catch (Exception error) {
        Console.Error.WriteLine(error.Message);
        return 1;
      }
    }
  }
}
