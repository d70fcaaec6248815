/*
 * Adds or removes this app's per-user uninstall entry under HKCU and an optional desktop .url
 * shortcut that points at the installed executable.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Weltaro.Connect {
  public static class WindowsRegistration {
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WELTARO.Connect";
    static string Shortcut { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "WELTARO Connect.url"); } }
    /// <summary>
    /// The shortcut text holds the executable's file URI, whose AbsoluteUri escapes spaces as %20.
    /// </summary>
    static string Link(string root) { return "[InternetShortcut]\r\nURL=" + new Uri(Path.Combine(root, Installer.AppName)).AbsoluteUri + "\r\n"; }

    public static void Add(string root, bool desktop) {
      using (var key = Registry.CurrentUser.CreateSubKey(Key)) {
        key.SetValue("InstallLocation", root);
        key.SetValue("DisplayName", "WELTARO Connect");
        key.SetValue("DisplayVersion", Installer.Version);
        key.SetValue("UninstallString", "\"" + Path.Combine(root, Installer.UninstallName) + "\"");
        key.SetValue("DisplayIcon", Path.Combine(root, Installer.AppName));
      }
      // The shortcut is written through Files.Atomic, and only when desktop is true.
      if (desktop) Files.Atomic(Shortcut, Encoding.UTF8.GetBytes(Link(root)));
    }

    public static void Remove(string root) {
      bool ours;
      // The key counts as ours only if its InstallLocation matches root, ignoring case. A
      // registration that points to another folder is left alone.
      using (var key = Registry.CurrentUser.OpenSubKey(Key)) ours = key != null && root.Equals(key.GetValue("InstallLocation") as string, StringComparison.OrdinalIgnoreCase);
      if (ours) Registry.CurrentUser.DeleteSubKeyTree(Key, false);
      // The shortcut is deleted only when its text equals exactly what Link(root) produces for
      // this root.
      if (File.Exists(Shortcut) && File.ReadAllText(Shortcut) == Link(root)) File.Delete(Shortcut);
    }
  }
}
