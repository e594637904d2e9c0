/*
 * Gives the launcher a fixed-size window whose buttons hand work to Builder and CareerSaves, and
 * keeps the controls in step with whatever installation the Install box names. Build and Update go
 * through RunJob, which starts a worker thread, sets the shared busy flag and posts status lines
 * and the outcome back to the UI thread. Every other action goes through Do, which runs it on the
 * UI thread and shows any error. After each action, RefreshState and RefreshBackups read the
 * installation from disk again and rebuild the button states and the two save lists.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// The launcher's window: disc input and install folder, Build, Update and Play, the startup-movie
/// setting, and the installation's career saves.
/// </summary>
internal sealed class BuilderWindow : Form {
    /// <summary>
    /// Install.Text is the only record of the chosen installation; every handler and Saves() read
    /// it at the moment they run.
    /// </summary>
    internal readonly TextBox Disc = new TextBox(), Install = new TextBox();
    internal readonly Label Status = new Label();
    internal readonly Button BuildButton, UpdateButton, PlayButton, LogButton, BackupButton, ExportButton, RestoreButton, ImportButton;
    internal readonly CheckBox Widescreen, SkipMovies;
    internal readonly ListBox Drivers = new ListBox(), Backups = new ListBox();
    private readonly Button iso, discFolder, browse;
    /// <summary>
    /// Set only on the UI thread while a RunJob worker runs; RefreshState, RefreshBackups and the
    /// Backups handler turn controls off while it is true.
    /// </summary>
    private bool busy;

    internal BuilderWindow(string installFolder) {
        Text = "ReSqueezed Builder " + Builder.Release; ClientSize = new Size(640, 500); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        Place(new Label { Text = "Disc: an Xbox ISO or extracted folder of " + DiscValidator.SupportedDisc }, 12, 12, 616, 20);
        Place(Disc, 12, 34, 420, 24);
        iso = Place(new Button { Text = "ISO…" }, 440, 32, 90, 26); discFolder = Place(new Button { Text = "Folder…" }, 538, 32, 90, 26);
        Place(new Label { Text = "Install folder" }, 12, 68, 616, 20);
        Place(Install, 12, 90, 518, 24);
        browse = Place(new Button { Text = "Browse…" }, 538, 88, 90, 26);
        BuildButton = Place(new Button { Text = "Build" }, 12, 126, 96, 30); UpdateButton = Place(new Button { Text = "Update" }, 114, 126, 96, 30);
        PlayButton = Place(new Button { Text = "Play" }, 216, 126, 96, 30); LogButton = Place(new Button { Text = "Build log" }, 318, 126, 96, 30);
        Widescreen = Place(new CheckBox { Text = "Widescreen (16:9)", Checked = true }, 430, 124, 198, 20);
        SkipMovies = Place(new CheckBox { Text = "Skip startup movies" }, 430, 146, 198, 20);
        Place(Status, 12, 166, 616, 36);
        Place(new Label { Text = "Career saves" }, 12, 208, 616, 20);
        Place(Drivers, 12, 230, 250, 220); Place(Backups, 270, 230, 358, 220);
        BackupButton = Place(new Button { Text = "Back up now" }, 12, 458, 110, 30); ExportButton = Place(new Button { Text = "Export…" }, 128, 458, 110, 30);
        RestoreButton = Place(new Button { Text = "Restore backup" }, 270, 458, 120, 30); ImportButton = Place(new Button { Text = "Import ZIP…" }, 396, 458, 110, 30);

        iso.Click += delegate { using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Xbox ISO (*.iso)|*.iso|All files (*.*)|*.*" }) if (dialog.ShowDialog(this) == DialogResult.OK) Disc.Text = dialog.FileName; };
        discFolder.Click += delegate { Disc.Text = ChooseFolder(Disc.Text); };
        browse.Click += delegate { Install.Text = ChooseFolder(Install.Text); };
        Install.TextChanged += delegate { RefreshState(); };
        // Both paths are copied into locals on the UI thread because the worker thread must not
        // read WinForms controls.
        BuildButton.Click += delegate { string input = Disc.Text, target = Install.Text; RunJob((log, status) => Builder.Build(input, target, log, status)); };
        UpdateButton.Click += delegate { string target = Install.Text; RunJob((log, status) => Builder.Update(target, log, status)); };
        PlayButton.Click += delegate { Do(() => Builder.Play(Install.Text, Widescreen.Checked)); };
        // The using only disposes the Process that Process.Start returns; the window does not wait
        // for the log to be closed.
        LogButton.Click += delegate { Do(() => { using (Process.Start(Builder.InstalledBuildLog(Install.Text))) { } }); };
        // CheckBox toggles Checked before it raises Click, so the handler sees the new value.
        SkipMovies.Click += delegate { Do(() => Builder.SetFasterStartup(Install.Text, SkipMovies.Checked)); };
        Drivers.SelectedIndexChanged += delegate { RefreshBackups(); };
        // Restore needs a selected backup, and it stays off while a job runs even if the user
        // picks one.
        Backups.SelectedIndexChanged += delegate { RestoreButton.Enabled = !busy && Backups.SelectedItem != null; };
        BackupButton.Click += delegate { Do(() => Saves().BackupNow(Driver())); };
        ExportButton.Click += delegate {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "ZIP (*.zip)|*.zip", FileName = Driver() + ".zip" })
                if (dialog.ShowDialog(this) == DialogResult.OK) Do(() => Saves().Export(Driver(), dialog.FileName));
        };
        // The selected item is a CareerSaves.Backup, and its Path is restored into the selected
        // driver.
        RestoreButton.Click += delegate { Do(() => Saves().Restore(((CareerSaves.Backup)Backups.SelectedItem).Path, Driver())); };
        // Import passes null for the driver, where Restore passes the selected one.
        ImportButton.Click += delegate {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "ZIP (*.zip)|*.zip" })
                if (dialog.ShowDialog(this) == DialogResult.OK) Do(() => Saves().Restore(dialog.FileName, null));
        };
        // Handlers are wired before the text is set, so the assignment can raise TextChanged; the
        // explicit call still refreshes when the new text equals the box's current text and no
        // event fires.
        Install.Text = installFolder; RefreshState();
    }

    /// <summary>
    /// Returns the control with its own type, so the constructor can place it and keep it in a
    /// typed field in one expression.
    /// </summary>
    private T Place<T>(T control, int x, int y, int width, int height) where T : Control {
        control.SetBounds(x, y, width, height); Controls.Add(control); return control;
    }
    /// <summary>
    /// On cancel the current text comes back unchanged, so the box keeps its old value.
    /// </summary>
    private string ChooseFolder(string current) {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = current })
            return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : current;
    }
    /// <summary>
    /// A new CareerSaves is built on each call from the current Install text, so it always follows
    /// the box.
    /// </summary>
    private CareerSaves Saves() { return new CareerSaves(Install.Text); }
    /// <summary>
    /// Returns null when no driver is selected; RefreshBackups turns off Back up and Export in that
    /// case, so their handlers are not reached with null.
    /// </summary>
    private string Driver() { return Drivers.SelectedItem == null ? null : ((CareerSaves.Profile)Drivers.SelectedItem).Id; }

    /// <summary>
    /// Runs a build or update off the UI thread with a new log; a failure is logged and shown with
    /// the log path, as Program.Main reports it on the command line.
    /// </summary>
    private void RunJob(Action<string, Action<string>> job) {
        // The log path is obtained on the UI thread before the worker starts, so the failure
        // message can name it.
        string log = Builder.NewLog(null);
        busy = true; RefreshState();
        // BeginInvoke posts the update without waiting, so the job can report from the worker
        // thread without blocking on the UI.
        Action<string> status = line => BeginInvoke((Action)(() => Status.Text = line));
        // A background thread does not keep the process alive if the window closes mid-job.
        new Thread(() => {
            Exception failure = null;
            try { job(log, status); }
            catch (Exception error) { failure = error; File.AppendAllText(log, error + Environment.NewLine); }
            // Completion is posted back to the UI thread, so busy is cleared and the controls are
            // refreshed on the thread that owns them.
            BeginInvoke((Action)(() => {
                busy = false; RefreshState();
                if (failure != null) MessageBox.Show(this, failure.Message + Environment.NewLine + "Build log " + log, "ReSqueezed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }));
        }) { IsBackground = true }.Start();
    }
    /// <summary>
    /// Runs a quick action on the UI thread; its error (the save lock, a refused ZIP) is shown and
    /// the window stays open.
    /// </summary>
    private void Do(Action action) {
        try { action(); }
        catch (Exception error) { MessageBox.Show(this, error.Message, "ReSqueezed", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        // Runs after a failure as well, so the window shows what is on disk even after a partly
        // done action.
        RefreshState();
    }

    /// <summary>
    /// Reads the installation's state again: which buttons apply, the movie setting and the saves.
    /// </summary>
    private void RefreshState() {
        bool installed = Builder.Installed(Install.Text);
        // Build and the path pickers depend only on busy; Update also needs
        // Builder.UpdateAvailable for the current folder.
        iso.Enabled = discFolder.Enabled = browse.Enabled = BuildButton.Enabled = !busy; UpdateButton.Enabled = !busy && Builder.UpdateAvailable(Install.Text);
        PlayButton.Enabled = LogButton.Enabled = SkipMovies.Enabled = ImportButton.Enabled = !busy && installed;
        // Setting Checked here does not raise Click, so this refresh never calls SetFasterStartup
        // back.
        SkipMovies.Checked = Builder.FasterStartup(Install.Text);
        // The driver id is kept before the list is cleared, because the refill creates new Profile
        // objects and the old selection can only be found again by Id.
        string selected = Driver();
        Drivers.BeginUpdate(); Drivers.Items.Clear();
        // A folder that is not an installation lists no drivers at all.
        if (installed) foreach (CareerSaves.Profile profile in Saves().ListProfiles()) {
            Drivers.Items.Add(profile);
            if (profile.Id == selected) Drivers.SelectedItem = profile;
        }
        // When the old driver is gone, or none was selected, the first listed driver is chosen.
        if (Drivers.SelectedIndex < 0 && Drivers.Items.Count > 0) Drivers.SelectedIndex = 0;
        // RefreshBackups runs after EndUpdate, so the backup list always matches the final
        // selection even when the index did not change.
        Drivers.EndUpdate(); RefreshBackups();
    }
    private void RefreshBackups() {
        string driver = Driver();
        Backups.Items.Clear();
        // Backups are listed only for a selected driver; with none, the list stays empty.
        if (driver != null) Backups.Items.AddRange(Saves().ListBackups(driver));
        // A refilled list has no selection, so there is no backup to restore yet.
        BackupButton.Enabled = ExportButton.Enabled = !busy && driver != null; RestoreButton.Enabled = false;
    }
}
