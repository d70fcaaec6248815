/*
 * Runs one window that installs the app from an embedded zip payload or, when given an existing
 * install folder, uninstalls it. The constructor loads the saved language. Build throws away and
 * recreates every control, so switching language rebuilds the whole form and carries over the
 * typed folder path. Clicking the main button runs Install, which locks the inputs, may restore
 * game changes, does the install or removal work on a background task, and then turns the same
 * button into an open or close action. The shared busy flag blocks closing, language switches and
 * re-entry while work runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using System.Windows.Forms;

namespace Weltaro.Connect
{
public sealed class SetupForm : BrandForm
{
    /// <summary>
    /// Null means install mode. Otherwise it holds the folder to remove, and it selects the
    /// uninstall layout and logic throughout Build and Install.
    /// </summary>
    readonly string removeRoot;
    string language = "en";
    /// <summary>
    /// Returns the Spanish text only when language is exactly "es". Any other code, including one
    /// read from settings, falls back to English.
    /// </summary>
    string T(string en, string es)
    {
        return language == "es" ? es : en;
    }
    /// <summary>
    /// Set only after a successful run. The next click of the main button then opens the app or
    /// closes the form instead of running the work again.
    /// </summary>
    bool finished;
    /// <summary>
    /// True while Install is working. It cancels closing, ignores language changes and blocks a
    /// second run.
    /// </summary>
    bool busy;
    Field folder;
    ActionButton install;
    ActionButton browse;
    DarkCombo languages;
    Label title;
    Label description;
    Label note;
    Label status;
    ProgressBar progress;
    CheckBox desktop;
    CheckBox restore;
    CheckBox agreement;
    
    /// <summary>
    /// The language is loaded before Build so the first layout already uses the saved choice.
    /// </summary>
    public SetupForm(string remove)
    {
        removeRoot = remove;
        language = Preferences.Load(Path.Combine(Preferences.DataDirectory,"settings.json")).Language;
        Text = "DraroRen";
        ClientSize = new Size(780, 640);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Build();
        // Keeping the window open while busy means the awaited work can still update these
        // controls when it resumes.
        FormClosing += (sender,e)=>{if(busy)e.Cancel=true;};
    }

    /// <summary>
    /// Creates a themed label at absolute bounds directly on the form, not inside the card.
    /// </summary>
    Label Add(string text, int x, int y, int w, int h,
              float size = 10f, bool bold = false, Color? color = null)
    {
        Label label = Theme.Label(text,size,bold,color);
        label.SetBounds(x,y,w,h);
        Controls.Add(label);
        return label;
    }

    void Build()
    {
        // Disposing before Clear frees the old controls, because Clear alone only detaches them.
        // Fields such as folder, browse and desktop are assigned again only in install mode, and
        // restore only in uninstall mode.
        foreach (Control old in Controls.Cast<Control>().ToArray()) old.Dispose();
        Controls.Clear();
        Controls.Add(new BrandMark{Location=new Point(30,30),Size=new Size(48,48)});
        Add("WELTARO Connect",94,29,470,34,22,true);
        Add(T("WINDOWS · LOCAL TELEMETRY","WINDOWS · TELEMETRÍA LOCAL"),96,66,460,20,8,true,Theme.Muted);
        languages=new DarkCombo{AccessibleName=T("Language","Idioma")};
        languages.Items.AddRange(new object[]{"English","Español"});
        // The index is set before the handler is attached, so the initial selection does not
        // trigger a rebuild.
        languages.SelectedIndex=language=="es"?1:0;
        languages.SetBounds(634,36,116,32);
        Controls.Add(languages);
        languages.SelectedIndexChanged+=(sender,e)=>{
        if(busy)return;
        // Build replaces the folder field with one holding the default directory, so the typed
        // path is saved first and written back after the rebuild. In uninstall mode folder is null
        // and nothing is carried over.
        string old=folder==null?null:folder.Box.Text;
        language=languages.SelectedIndex==1?"es":"en";
        Build();
        if(old!=null)folder.Box.Text=old;
        };
        title=Add(removeRoot==null?T("One install. Every connection.","Una instalación. Todas tus conexiones."):T("Uninstall WELTARO Connect","Desinstalar WELTARO Connect"),30,117,720,43,23,true);
        description=Add(
            removeRoot==null
                ? T("All the tools your games need, together in one place.","Todas las herramientas que necesitan tus juegos, en un solo lugar.")
                : T("Remove Connect from this PC. Your personal settings are kept.","Quita Connect de este PC. Tus preferencias se conservan."),
            30,168,720,37,10,false,Theme.Muted
        );
        var included=new Card{Location=new Point(30,224),Size=new Size(720,151)};
        Controls.Add(included);
        var includedTitle = Theme.Label(T("INCLUDED IN THIS INSTALLER", "INCLUIDO EN ESTE INSTALADOR"), 8, true, Theme.Lime);
            includedTitle.SetBounds(18, 11, 680, 24);
            included.Controls.Add(includedTitle);
        // Each row sits at y = 44 + i * 30, giving 44, 74 and 104, which keeps all three inside
        // the 151-pixel card. Only the first row is bold.
        string[] includedGames = { "Euro Truck Simulator 2 · American Truck Simulator", "Assetto Corsa · Competizione · iRacing · Automobilista 2", "Gran Turismo 7 · DiRT Rally 2.0 · EA SPORTS WRC" };
            for (int i = 0; i < includedGames.Length; i++)
            {
                var gamesLabel = Theme.Label(includedGames[i], 11, i == 0);
                gamesLabel.SetBounds(18, 44 + i * 30, 684, 26); included.Controls.Add(gamesLabel);
            }
        if (removeRoot == null)
        {
            Add(T("INSTALL LOCATION", "CARPETA DE INSTALACIÓN"), 30, 398, 700, 23, 8, true, Theme.Muted);
            folder = new Field(T("Install location", "Carpeta de instalación"))
                { Location = new Point(30, 429), Size = new Size(603, 43) };
            // The default directory is filled in here. After a language switch the handler
            // replaces it with the earlier text.
            folder.Box.Text = Installer.DefaultDirectory;
            Controls.Add(folder);
            browse = new ActionButton { Text = T("Browse", "Elegir"), Location = new Point(645, 429), Size = new Size(105, 43) };
            browse.Click += (sender, e) => {
                using (var dialog = new FolderBrowserDialog
                {
                    Description = T("Choose an empty folder for WELTARO Connect", "Elige una carpeta vacía para WELTARO Connect"),
                    SelectedPath = folder.Box.Text
                })
                {
                    // Only OK changes the path. Cancel leaves the current text untouched.
                    if (dialog.ShowDialog(this) == DialogResult.OK) folder.Box.Text = dialog.SelectedPath;
                }
            };
            Controls.Add(browse);
            desktop = new CheckBox
            {
                Text = T("Create a desktop shortcut", "Crear un acceso directo en el escritorio"),
                Checked = true,
                Location = new Point(30, 485),
                Size = new Size(700, 28),
                ForeColor = Theme.Text,
                Font = Theme.Font(10)
            };
            Controls.Add(desktop);
        }
        else
        {
            // Shows the folder that will be removed as plain text.
            Add(removeRoot, 30, 402, 720, 35, 10, false, Theme.Muted);
            restore = new CheckBox
            {
                Text = T("Restore game setup made by WELTARO Connect", "Restaurar la configuración de juegos hecha por WELTARO Connect"),
                Checked = true,
                Location = new Point(30, 448),
                Size = new Size(720, 32),
                ForeColor = Theme.Text,
                Font = Theme.Font(10)
            };
            Controls.Add(restore);
            Add(T("Game files edited after setup are kept. Close games before continuing.", "Se conservan los archivos modificados después. Cierra los juegos antes de continuar."), 30, 488, 720, 28, 9, false, Theme.Muted);
        }
        // The agreement box exists only in install mode. Its null value in uninstall mode is what
        // skips the gating further down.
        if (removeRoot == null)
        {
            agreement = new CheckBox
            {
                Text = T("I accept the WELTARO Connect terms", "Acepto las condiciones de WELTARO Connect"),
                Location = new Point(30, 514),
                Size = new Size(490, 25),
                ForeColor = Theme.Text,
                Font = Theme.Font(9)
            };
            Controls.Add(agreement);
            var terms = new LinkLabel
            {
                Text = T("Read terms", "Leer condiciones"),
                Location = new Point(540, 514),
                Size = new Size(210, 25),
                LinkColor = Theme.Lime,
                ActiveLinkColor = Theme.Text,
                Font = Theme.Font(9)
            };
            terms.LinkClicked += (sender, e) => {
                // Opens the terms page in the default browser, adding a language segment for
                // Spanish. If the launch throws, a message box shows the address instead.
                try { Process.Start(new ProcessStartInfo("https://connect-terms.example/" + (language=="es"?"es/":"") + "terms/") { UseShellExecute = true }); }
                catch { MessageBox.Show("https://connect-terms.example/terms/", "WELTARO Connect"); }
            };
            Controls.Add(terms);
        }
        // Stays hidden until Install starts.
        progress = new ProgressBar
        {
            Location = new Point(30, 541),
            Size = new Size(720, 4),
            Style = ProgressBarStyle.Continuous,
            Visible = false
        };
        Controls.Add(progress);
        install = new ActionButton
        {
            Text = removeRoot == null ? T("Install WELTARO Connect", "Instalar WELTARO Connect") : T("Uninstall", "Desinstalar"),
            Primary = true,
            Font = Theme.Font(12, true),
            Location = new Point(30, 550),
            Size = new Size(720, 43)
        };
        install.Click += Install;
        Controls.Add(install);
        if (agreement != null)
        {
            // The button stays disabled until the terms are accepted. The handler also checks
            // busy, so ticking the box during work cannot re-enable it.
            install.Enabled = false;
            agreement.CheckedChanged += (sender, e) => install.Enabled = agreement.Checked && !busy;
        }
        // Status and note occupy nearly the same spot. Install hides the note and shows the
        // status.
        status = Add("", 30, 597, 720, 31, 9, false, Theme.Muted);
        status.Visible = false;
        note = Add(T("For this Windows user · No WELTARO account needed", "Para este usuario de Windows · Sin cuenta WELTARO"), 30, 598, 720, 30, 8, false, Theme.Muted);
    }

    /// <summary>
    /// This is an async void event handler, so every failure is caught inside and shown in the
    /// status label instead of escaping.
    /// </summary>
    async void Install(object sender, EventArgs e)
    {
        if (busy) return;
        if (finished)
        {
            // After a successful install, the second click launches the app from the chosen folder
            // before closing. In uninstall mode it only closes.
            if (removeRoot == null)
                Process.Start(new ProcessStartInfo(Path.Combine(folder.Box.Text, Installer.AppName)) { UseShellExecute = true });
            Close();
            return;
        }
        if (removeRoot == null && !agreement.Checked) return;
        // The typed path is trimmed. The uninstall folder is used as given.
        string target = removeRoot ?? folder.Box.Text.Trim();
        busy = true;
        languages.Enabled = false;
        install.Enabled = false;
        if (folder != null) folder.Enabled = false;
        if (browse != null) browse.Enabled = false;
        if (desktop != null) desktop.Enabled = false;
        if (restore != null) restore.Enabled = false;
        note.Visible = false;
        status.Visible = true;
        progress.Visible = true;
        progress.Style = ProgressBarStyle.Marquee;
        status.Text = T("Working…", "Preparando…");
        // The checkbox values are read on the UI thread before the background task, which must not
        // touch controls.
        bool madeDesktop = desktop != null && desktop.Checked;
        bool restoreRequested = restore != null && restore.Checked;
        var kept = new List<string>();
        try
        {
            if (removeRoot != null && restoreRequested)
            {
                var settings=Preferences.Load(Path.Combine(Preferences.DataDirectory,"settings.json"));
                var journal=new ConfigJournal(Preferences.DataDirectory);
                // This check runs before any restore. If a running game has something to restore
                // (a truck game with a stored root, or a rally game with a journal entry), it
                // throws "game-running". That exception lies outside the per-game catch, so it
                // aborts the whole run with the close-games message.
                foreach(Game game in Game.All){if(game.Running()&&((game.Truck&&settings.GameRoots.ContainsKey(game.Id))||(game.Rally&&journal.Exists(game.Id))))throw new IOException("game-running");}
                foreach (Game game in Game.All)
                {
                    try
                    {
                        if (game.Truck)
                        {
                            string root;
                            // Truck games with no stored root, or a root that no longer validates,
                            // are skipped.
                            if (!settings.GameRoots.TryGetValue(game.Id, out root) || !game.ValidRoot(root)) continue;
                            bool restoredDirectly = false;
                            // Only access denial falls through to the elevated helper. Other
                            // IOExceptions reach the per-game catch.
                            try { TruckPlugin.Restore(game, root); restoredDirectly = true; }
                            catch (UnauthorizedAccessException) {}
                            if (restoredDirectly) continue;
                            string helper=Path.Combine(removeRoot,"Weltaro.Connect.GameSetup.exe");
                            InstallManifest approvedHelperManifest=Files.Read<InstallManifest>(Path.Combine(removeRoot,Installer.Marker));
                            // The helper runs only if the install manifest lists it and its
                            // current hash equals the recorded one. Otherwise the IOException
                            // marks this game as kept.
                            if(!approvedHelperManifest.Files.ContainsKey("Weltaro.Connect.GameSetup.exe")||Files.Hash(helper)!=approvedHelperManifest.Files["Weltaro.Connect.GameSetup.exe"])throw new IOException("helper-integrity");
                            // The "runas" verb asks for elevation. The arguments carry the game id
                            // and the quoted root.
                            using (var process=Process.Start(new ProcessStartInfo(helper,"--restore-scs "+game.Id+" \""+root+"\"")
                            {UseShellExecute=true,Verb="runas",WorkingDirectory=Environment.SystemDirectory}))
                            {
                                // The wait happens on a pool thread so the window stays
                                // responsive. A nonzero exit code marks the game as kept.
                                await Task.Run(() => process.WaitForExit());
                                if (process.ExitCode != 0) throw new IOException("restore-failed");
                            }
                            continue;
                        }
                        // Rally games are restored from the journal against the user's Documents
                        // folder.
                        if (game.Rally && journal.Exists(game.Id))
                            journal.Restore(
                                game,Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                    }
                    catch (IOException) { kept.Add(game.Name); }
                }
            }
            // Extraction or removal runs off the UI thread, and the handler resumes on it
            // afterwards.
            await Task.Run(() =>
            {
                if (removeRoot == null)
                {
                    using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
                    {
                        // A missing embedded payload ends up in the generic failure message.
                        if (payload == null) throw new InvalidDataException("payload-resource");
                        Installer.Install(target,payload,
                            Application.ExecutablePath,path=>{
                                // Called with the installed path to register the app with Windows,
                                // adding a desktop shortcut if it was requested.
                                WindowsRegistration.Add(path,madeDesktop);
                            });
                    }
                }
                else kept.AddRange(Installer.Remove(target,WindowsRegistration.Remove));
            });
            if (removeRoot == null)
            {
                // The language choice is saved for the installed app. A settings write that fails
                // still leaves the install reported as done.
                try
                {
                    string settingsPath = Path.Combine(Preferences.DataDirectory,"settings.json");
                    Preferences saved = Preferences.Load(settingsPath);
                    saved.Language = language;
                    saved.Save(settingsPath);
                }
                catch (IOException) {}
                catch (UnauthorizedAccessException) {}
            }
            // Switches the form into its finished state and relabels the button for the second
            // click.
            progress.Style=ProgressBarStyle.Continuous;
            progress.Value=100;
            finished=true;
            title.Text=removeRoot==null?T("Your PC is ready.","Tu PC está listo."):T("Connect was uninstalled.","Connect se desinstaló.");
            description.Text=removeRoot==null?T("Open Connect, prepare your game and link your phone.","Abre Connect, prepara tu juego y enlaza tu teléfono."):T("Thank you for using WELTARO Connect.","Gracias por usar WELTARO Connect.");
            install.Text=removeRoot==null?T("Open WELTARO Connect","Abrir WELTARO Connect"):T("Close","Cerrar");
            // Any kept item, from game restore or removal, shows the kept-files message instead of
            // "Done".
            status.Text=kept.Count>0 ? T("Modified game files were kept.","Se conservaron archivos de juegos modificados.") : T("Done.","Listo.");
        }
        catch (Exception exception)
        {
            string detail=exception.Message;
            // Maps keywords in the exception message to user text. For example, a message
            // containing "not-empty" asks for an empty folder, and anything unmatched gets the
            // generic retry message.
            status.Text=detail.Contains("app-running")||detail.Contains("game-running")?T("Close WELTARO Connect and the games, then try again.","Cierra WELTARO Connect y los juegos e inténtalo de nuevo."):detail.Contains("not-empty")||detail.Contains("install-folder")?T("Choose an empty folder for WELTARO Connect.","Elige una carpeta vacía para WELTARO Connect."):detail.Contains("modified")?T("Modified application files were kept. Choose another empty folder.","Se conservaron archivos modificados. Elige otra carpeta vacía."):T("Setup could not finish. Check the folder and try again.","No se pudo completar. Revisa la carpeta e inténtalo de nuevo.");
            progress.Visible = false;
            // The inputs are re-enabled so the user can change the folder and retry. finished
            // stays false, so the next click runs the work again.
            if (folder != null) folder.Enabled = true;
            if (browse != null) browse.Enabled = true;
            if (desktop != null) desktop.Enabled = true;
            if (restore != null) restore.Enabled = true;
        }
        finally
        {
            // The language picker stays locked after success because the finished state cannot be
            // rebuilt.
            busy = false; install.Enabled = true;
            languages.Enabled=!finished;
        }
    }
}
}
