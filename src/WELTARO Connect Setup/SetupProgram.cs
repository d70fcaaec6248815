/*
 * When started with no arguments under the uninstaller's file name, the program copies itself to a
 * uniquely named temp executable, starts that copy with "--uninstall" and the install folder, and
 * exits. Otherwise it shows SetupForm, which gets a folder only for exactly "--uninstall <dir>".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Weltaro.Connect
{
public static class SetupProgram
{
    [STAThread]
    public static void Main(string[] args)
    {
        var self = Application.ExecutablePath;
        if (args.Length == 0 && Path.GetFileName(self).Equals(Installer.UninstallName, StringComparison.OrdinalIgnoreCase))
        {
            // Because the temp copy is the one that runs, the executable inside the install folder
            // is not locked and can be deleted along with the folder.
            var copy = Path.Combine(Path.GetTempPath(), "WELTARO Connect Uninstall " + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(self, copy);
            Process.Start(new ProcessStartInfo(copy, "--uninstall \"" + Path.GetDirectoryName(self) + "\"") { UseShellExecute = false });
            return;
        }
        Application.EnableVisualStyles();
        Application.Run(new SetupForm(args.Length == 2 && args[0] == "--uninstall" ? args[1] : null));
    }
}
}
