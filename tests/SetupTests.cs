/*
 * Tests Installer together with WindowsRegistration against the real HKCU key and the real
 * desktop. The payload is a zip embedded in the test assembly. Dispose removes the temp folder,
 * the key and the shortcut even when a test fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace Weltaro.Connect.Tests
{
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// These repeat the private key path and shortcut path in WindowsRegistration, so the test
        /// can check and clean them.
        /// </summary>
        const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WELTARO.Connect";
        static readonly string Shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "WELTARO Connect.url");
        readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            if (File.Exists(Shortcut)) File.Delete(Shortcut);
        }

        /// <summary>
        /// Returns null if the assembly has no "payload.zip" resource.
        /// </summary>
        static Stream Payload() { return Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"); }

        [Fact]
        public void InstallRegistersAndRemoveTakesEverythingAway()
        {
            var root = Path.Combine(temp, "WELTARO Connect");
            using (var payload = Payload())
                Installer.Install(root, payload, Assembly.GetExecutingAssembly().Location, path => WindowsRegistration.Add(path, true));
            // The install must leave the app, the GameSetup helper, the uninstaller and the marker
            // file in root.
            foreach (var name in new[] { Installer.AppName, "Weltaro.Connect.GameSetup.exe", Installer.UninstallName, Installer.Marker })
                Assert.True(File.Exists(Path.Combine(root, name)), name);
            Assert.True(Installer.Own(root));
            // DefaultDirectory is expected to report the root just installed.
            Assert.Equal(root, Installer.DefaultDirectory);
            // The space in the executable name appears escaped as %20 in the shortcut URL.
            Assert.Contains("WELTARO%20Connect.exe", File.ReadAllText(Shortcut));

            // Remove must return an empty collection and take away the folder, the registry key
            // and the shortcut.
            Assert.Empty(Installer.Remove(root, WindowsRegistration.Remove));
            Assert.False(Directory.Exists(root));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
            Assert.False(File.Exists(Shortcut));
        }

        [Fact]
        public void InstallRefusesAFolderWithSomeoneElsesFiles()
        {
            var root = Path.Combine(temp, "Someone");
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "notes.txt"), "mine");
            using (var payload = Payload())
                Assert.Equal("install-not-empty", Assert.Throws<IOException>(() => Installer.Install(root, payload, Assembly.GetExecutingAssembly().Location, null)).Message);
            Assert.Equal(new[] { Path.Combine(root, "notes.txt") }, Directory.GetFileSystemEntries(root));
        }
    }
}
