/*
 * Runs a Windows Forms editor for the Russian and English display names of the weapons in
 * Weapons.All. It keeps the settings and names in an ini file beside the executable and passes the
 * names to MenuEngine for the chosen game folder. The constructor loads Config, builds one grid
 * row per weapon in Weapons.All order, and then runs Relabel and RefreshMenus. Every settings
 * change updates the shared Config and saves it straight away. Grid row i always stands for
 * Weapons.All[i].
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Q2ProXWeaponMenuRenamer
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms and the FolderBrowserDialog need a single-threaded apartment on the UI
        /// thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // The base directory becomes ExeFolder, which anchors the ini path and is passed to
            // GameLocation.Resolve with the stored game path.
            Application.Run(new MainForm(AppDomain.CurrentDomain.BaseDirectory));
        }
    }

    internal sealed class MainForm : Form
    {
        internal readonly string ExeFolder;
        internal readonly string IniPath;
        internal readonly AppConfig Config;
        /// <summary>
        /// Replaced on every Relabel, so it always follows the interface language currently in
        /// Config.
        /// </summary>
        internal UiText Ui;
        /// <summary>
        /// Every error and report message goes through this delegate, so replacing it redirects all
        /// of them.
        /// </summary>
        internal Action<string, string> ShowMessage;

        internal readonly Label IntroLabel = new Label { Dock = DockStyle.Top, Height = 56, Padding = new Padding(6) };
        internal readonly GroupBox SettingsGroup = new GroupBox { Dock = DockStyle.Top, Size = new Size(780, 170) };
        internal readonly Label LanguageLabel = new Label { Location = new Point(10, 25), Size = new Size(170, 20) };
        internal readonly ComboBox LanguageCombo = new ComboBox { Location = new Point(185, 22), Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
        internal readonly Label GamePathLabel = new Label { Location = new Point(10, 56), Size = new Size(170, 20) };
        internal readonly TextBox GamePathBox = new TextBox { Location = new Point(185, 53), Width = 560, Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right };
        internal readonly FlowLayoutPanel FolderButtons = new FlowLayoutPanel { Location = new Point(180, 82), Size = new Size(570, 34), Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right };
        internal readonly Button BrowseButton = new Button { AutoSize = true };
        internal readonly Button ApplyPathButton = new Button { AutoSize = true };
        internal readonly Button UseExeFolderButton = new Button { AutoSize = true };
        internal readonly Button RefreshButton = new Button { AutoSize = true };
        internal readonly Label StatusLabel = new Label { Location = new Point(10, 120), Size = new Size(740, 46), Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right };
        internal readonly DataGridView Grid = new DataGridView
        {
            Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.CellSelect
        };
        internal readonly FlowLayoutPanel ActionButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38 };
        internal readonly Button ApplyButton = new Button { AutoSize = true };
        internal readonly Button RestoreButton = new Button { AutoSize = true };
        internal readonly Button ResetButton = new Button { AutoSize = true };
        internal readonly Button OpenFolderButton = new Button { AutoSize = true };
        internal readonly Label NoteLabel = new Label { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(6) };
        /// <summary>
        /// True while Relabel is running, so that setting SelectedIndex there does not reach
        /// ChangeLanguage, which would save again and relabel in a loop.
        /// </summary>
        private bool relabeling;

        internal MainForm(string exeFolder)
        {
            ShowMessage = (message, title) => MessageBox.Show(this, message, title);
            ExeFolder = exeFolder;
            IniPath = Path.Combine(exeFolder, IniStore.FileName);
            // Must be loaded before the grid is filled, because each row reads Config.Names by
            // weapon key.
            Config = IniStore.LoadOrCreateConfig(IniPath);

            ClientSize = new Size(780, 640);
            MinimumSize = new Size(640, 560);
            StartPosition = FormStartPosition.CenterScreen;
            SettingsGroup.Controls.AddRange(new Control[] { LanguageLabel, LanguageCombo, GamePathLabel, GamePathBox, FolderButtons, StatusLabel });
            FolderButtons.Controls.AddRange(new Control[] { BrowseButton, ApplyPathButton, UseExeFolderButton, RefreshButton });
            ActionButtons.Controls.AddRange(new Control[] { ApplyButton, RestoreButton, ResetButton, OpenFolderButton });
            // The docked Fill grid sits first in the collection, so it is laid out last and takes
            // whatever space the Top and Bottom controls leave.
            Controls.AddRange(new Control[] { Grid, SettingsGroup, IntroLabel, ActionButtons, NoteLabel });

            // Column 0 is a read-only weapon label, column 1 holds the Russian name and column 2
            // the English name.
            Grid.Columns.Add(new DataGridViewTextBoxColumn { ReadOnly = true });
            Grid.Columns.Add(new DataGridViewTextBoxColumn());
            Grid.Columns.Add(new DataGridViewTextBoxColumn());
            foreach (WeaponDef w in Weapons.All)
                Grid.Rows.Add("", Config.Names[w.Key].Ru, Config.Names[w.Key].En);
            // Three placeholders whose positions 0, 1 and 2 are cast to InterfaceLanguageMode
            // (auto, English, Russian); Relabel supplies their text.
            LanguageCombo.Items.AddRange(new object[] { "", "", "" });
            GamePathBox.Text = Config.Settings.GamePath;
            Relabel();
            RefreshMenus();

            LanguageCombo.SelectedIndexChanged += delegate { if (!relabeling) ChangeLanguage((InterfaceLanguageMode)LanguageCombo.SelectedIndex); };
            BrowseButton.Click += delegate { Browse(); };
            ApplyPathButton.Click += delegate { UseFolder(GamePathBox.Text); };
            // An empty string is stored as the game path and resolved against ExeFolder;
            // RefreshMenus shows a different status when the path is blank.
            UseExeFolderButton.Click += delegate { UseFolder(""); };
            RefreshButton.Click += delegate { RefreshMenus(); };
            ApplyButton.Click += delegate { ApplyNames(); };
            RestoreButton.Click += delegate { RestoreNames(); };
            ResetButton.Click += delegate { ResetNames(); };
            OpenFolderButton.Click += delegate { OpenGameFolder(); };
        }

        /// <summary>
        /// Worked out from the saved setting on each access, so text typed into GamePathBox has no
        /// effect until it is applied.
        /// </summary>
        internal string GameFolder
        {
            get { return GameLocation.Resolve(ExeFolder, Config.Settings.GamePath); }
        }

        private void Relabel()
        {
            relabeling = true;
            Ui = new UiText(Config.Settings.InterfaceLanguage);
            Text = Ui.Get(UiString.WindowTitle);
            IntroLabel.Text = Ui.Get(UiString.Intro);
            SettingsGroup.Text = Ui.Get(UiString.SettingsGroup);
            LanguageLabel.Text = Ui.Get(UiString.LanguageLabel);
            LanguageCombo.Items[0] = Ui.Get(UiString.LanguageAuto);
            LanguageCombo.Items[1] = Ui.Get(UiString.LanguageEnglish);
            LanguageCombo.Items[2] = Ui.Get(UiString.LanguageRussian);
            // This fires SelectedIndexChanged, which the relabeling flag suppresses.
            LanguageCombo.SelectedIndex = (int)Config.Settings.InterfaceLanguage;
            GamePathLabel.Text = Ui.Get(UiString.GamePathLabel);
            BrowseButton.Text = Ui.Get(UiString.BrowseButton);
            ApplyPathButton.Text = Ui.Get(UiString.ApplyPathButton);
            UseExeFolderButton.Text = Ui.Get(UiString.UseExeFolderButton);
            RefreshButton.Text = Ui.Get(UiString.RefreshButton);
            Grid.Columns[0].HeaderText = Ui.Get(UiString.WeaponColumn);
            Grid.Columns[1].HeaderText = Ui.Get(UiString.RussianNameColumn);
            Grid.Columns[2].HeaderText = Ui.Get(UiString.EnglishNameColumn);
            for (int i = 0; i < Weapons.All.Length; i++)
                Grid.Rows[i].Cells[0].Value = Ui.IsRussian ? Weapons.All[i].RuDefault : Weapons.All[i].EnDefault;
            Grid.Invalidate();
            ApplyButton.Text = Ui.Get(UiString.ApplyButton);
            RestoreButton.Text = Ui.Get(UiString.RestoreButton);
            ResetButton.Text = Ui.Get(UiString.ResetButton);
            OpenFolderButton.Text = Ui.Get(UiString.OpenFolderButton);
            NoteLabel.Text = Ui.Format(UiString.Note, IniPath);
            relabeling = false;
        }

        internal void ChangeLanguage(InterfaceLanguageMode mode)
        {
            // Saved straight away, then RefreshMenus runs again so the status text also switches
            // language.
            Config.Settings.InterfaceLanguage = mode;
            IniStore.SaveConfig(IniPath, Config);
            Relabel();
            RefreshMenus();
        }

        internal int RefreshMenus()
        {
            string folder = GameFolder;
            int count = MenuEngine.FindMenus(folder).Count;
            // A blank GamePath selects a different status message from an explicitly chosen
            // folder.
            UiString status = string.IsNullOrWhiteSpace(Config.Settings.GamePath) ? UiString.SearchFolderAndCount : UiString.SearchFolderOnlyAndCount;
            // With count 0 the text gains a line break followed by the no-menus message, for
            // example the status line plus a second warning line.
            StatusLabel.Text = Ui.Format(status, folder, count) + (count == 0 ? "\r\n" + Ui.Get(UiString.NoMenus) : "");
            return count;
        }

        private void Browse()
        {
            // The dialog opens at the folder currently resolved from the settings.
            using (var dialog = new FolderBrowserDialog { Description = Ui.Get(UiString.FolderDialogDescription), SelectedPath = GameFolder })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) UseFolder(dialog.SelectedPath);
            }
        }

        internal void UseFolder(string path)
        {
            // The trimmed text is what gets stored, so it may be relative and is resolved only
            // when used.
            path = path.Trim();
            if (!Directory.Exists(GameLocation.Resolve(ExeFolder, path)))
            {
                // On a missing folder nothing is saved and GamePathBox keeps the text the user
                // typed.
                ShowMessage(Ui.Format(UiString.InvalidFolderError, path), Ui.Get(UiString.ErrorTitle));
                return;
            }
            Config.Settings.GamePath = path;
            GamePathBox.Text = path;
            IniStore.SaveConfig(IniPath, Config);
            RefreshMenus();
        }

        internal void ApplyNames()
        {
            // Commits any open cell edit first, so that typed text is included; if the commit
            // fails, nothing is validated or saved.
            if (!Grid.EndEdit())
            {
                ShowMessage(Ui.Get(UiString.GridCommitError), Ui.Get(UiString.ErrorTitle));
                return;
            }
            // Every row is validated before anything is saved, so the first invalid row leaves
            // Config, the ini and the game files untouched.
            var names = new Dictionary<string, WeaponNames>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Weapons.All.Length; i++)
            {
                DataGridViewRow row = Grid.Rows[i];
                // Convert.ToString turns a null cell into an empty string, so a cleared cell fails
                // the empty-name check instead of throwing.
                var name = new WeaponNames { Ru = Convert.ToString(row.Cells[1].Value).Trim(), En = Convert.ToString(row.Cells[2].Value).Trim() };
                // The Russian name is checked first, and only the first error found is reported.
                UiString? error = NameError(name.Ru) ?? NameError(name.En);
                if (error != null)
                {
                    ShowMessage(Ui.Format(error.Value, row.Cells[0].Value), Ui.Get(UiString.ErrorTitle));
                    return;
                }
                names[Weapons.All[i].Key] = name;
            }
            // The validated names are saved to the ini before being passed to MenuEngine.Apply,
            // whose returned lines are shown one per line.
            Config.Names = names;
            IniStore.SaveConfig(IniPath, Config);
            ShowMessage(string.Join("\r\n", MenuEngine.Apply(GameFolder, names, Ui)), Ui.Get(UiString.ApplyCompleteTitle));
        }

        /// <summary>
        /// Returns null for an acceptable name. For example, 64 characters pass, 65 give
        /// LongNameError, and a name containing a double quote, a backslash or a line break gives
        /// InvalidNameError.
        /// </summary>
        private static UiString? NameError(string name)
        {
            if (name.Length == 0) return UiString.EmptyNameError;
            if (name.Length > 64) return UiString.LongNameError;
            if (name.IndexOfAny(new[] { '"', '\\', '\r', '\n' }) >= 0) return UiString.InvalidNameError;
            return null;
        }

        internal void RestoreNames()
        {
            // Uses the folder from the saved settings, and MenuEngine.Restore's returned lines are
            // shown one per line.
            ShowMessage(string.Join("\r\n", MenuEngine.Restore(GameFolder, Ui)), Ui.Get(UiString.RestoreCompleteTitle));
        }

        internal Process OpenGameFolder()
        {
            // Explorer is started directly rather than through the shell, and the folder is quoted
            // so a path with spaces stays one argument.
            return Process.Start(new ProcessStartInfo("explorer.exe", "\"" + GameFolder + "\"") { UseShellExecute = false });
        }

        /// <summary>
        /// Changes only the grid cells; Config and the ini keep the old names until ApplyNames
        /// runs.
        /// </summary>
        internal void ResetNames()
        {
            // Commits an open edit first so that it does not later overwrite the default value
            // written into that cell; the result of the commit is not checked.
            Grid.EndEdit();
            Dictionary<string, WeaponNames> defaults = Weapons.Defaults();
            for (int i = 0; i < Weapons.All.Length; i++)
            {
                Grid.Rows[i].Cells[1].Value = defaults[Weapons.All[i].Key].Ru;
                Grid.Rows[i].Cells[2].Value = defaults[Weapons.All[i].Key].En;
            }
        }
    }
}
