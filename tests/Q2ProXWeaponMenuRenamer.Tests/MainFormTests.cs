using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Q2ProXWeaponMenuRenamer.Tests
{
    public class MainFormTests
    {
        readonly List<string> messages = new List<string>();

        MainForm Open(TempFolder exe)
        {
            var form = new MainForm(exe.Path);
            form.ShowMessage = (message, title) => messages.Add(title + ": " + message);
            return form;
        }

        static string[] Ini(TempFolder exe) { return File.ReadAllLines(Path.Combine(exe.Path, IniStore.FileName)); }

        [Fact]
        public void FirstStartCreatesTheIniAndAutoFollowsWindows()
        {
            string lang = Environment.GetEnvironmentVariable("LANG");
            Environment.SetEnvironmentVariable("LANG", "ru_RU.UTF-8");
            try
            {
                using (var exe = new TempFolder())
                using (MainForm form = Open(exe))
                {
                    Assert.Contains("InterfaceLanguage=auto", Ini(exe));
                    Assert.Equal("Q2PRO-X — названия оружия в меню v1.3", form.Text);
                }
            }
            finally { Environment.SetEnvironmentVariable("LANG", lang); }
        }

        [Fact]
        public void StartReadsALegacyWindows1251Ini()
        {
            using (var exe = new TempFolder())
            {
                exe.Write(IniStore.FileName, "[General]\r\nInterfaceLanguage=ru\r\n[Shotgun]\r\nru=Обрез\r\n", Encoding.GetEncoding(1251));
                using (MainForm form = Open(exe))
                {
                    Assert.Equal("Сохранить INI и применить", form.ApplyButton.Text);
                    Assert.Equal("Обрез", form.Grid.Rows[1].Cells[1].Value);
                }
            }
        }

        [Fact]
        public void LanguageChoiceRelabelsEveryTextAndIsSaved()
        {
            using (var exe = new TempFolder())
            {
                exe.Write(IniStore.FileName, "[General]\r\nInterfaceLanguage=en\r\n", Encoding.UTF8);
                using (MainForm form = Open(exe))
                {
                    form.LanguageCombo.SelectedIndex = 2;

                    Assert.Equal("Русский", form.LanguageCombo.Text);
                    Assert.Equal("Название RU", form.Grid.Columns[1].HeaderText);
                    Assert.Equal("Дробовик", form.Grid.Rows[1].Cells[0].Value);
                    Assert.StartsWith("Папка поиска меню: ", form.StatusLabel.Text);
                    Assert.Contains("InterfaceLanguage=ru", Ini(exe));
                }
            }
        }

        [Fact]
        public void GameFolderIsCheckedSavedAndCounted()
        {
            using (var exe = new TempFolder())
            using (var game = new TempFolder())
            using (MainForm form = Open(exe))
            {
                form.ChangeLanguage(InterfaceLanguageMode.English);
                game.Write("baseq2/sub/Q2PRO.MENU2", "", Encoding.UTF8);
                game.Write("baseq2/q2pro.menu.ru", "", Encoding.UTF8);
                game.Write("baseq2/q2pro.cfg", "", Encoding.UTF8);
                string missing = Path.Combine(game.Path, "missing");

                form.UseFolder(missing);
                Assert.Equal(new[] { "Error: The selected Quake II folder does not exist:\r\n" + missing }, messages);
                Assert.Contains("GamePath=", Ini(exe));

                form.Show();
                form.GamePathBox.Text = Path.Combine(game.Path, "baseq2", "q2pro-x");
                form.ApplyPathButton.PerformClick();
                Assert.Single(messages);
                Assert.Equal("Active game folder: " + Path.Combine(game.Path, "baseq2") + "\r\nMenu files found: 2", form.StatusLabel.Text);
                Assert.Contains("GamePath=" + Path.Combine(game.Path, "baseq2", "q2pro-x"), Ini(exe));
            }
        }

        [Fact]
        public void ApplyRefusesABadNameBeforeAnythingIsWritten()
        {
            using (var exe = new TempFolder())
            using (MainForm form = Open(exe))
            {
                form.ChangeLanguage(InterfaceLanguageMode.English);
                string menu = exe.Write("q2pro.menu", MenuEngineTests.English, Encoding.UTF8);
                string[] ini = Ini(exe);
                foreach (string bad in new[] { " ", new string('x', 65), "Boom\\stick" })
                {
                    form.Grid.Rows[1].Cells[2].Value = bad;
                    form.ApplyNames();
                }

                Assert.Equal(new[] { "Error: Shotgun: the name is empty.", "Error: Shotgun: maximum length is 64 characters.",
                    "Error: Shotgun: quotes, backslashes and line breaks are not allowed." }, messages);
                Assert.Equal(ini, Ini(exe));
                Assert.Equal(MenuEngineTests.English, File.ReadAllText(menu));
            }
        }

        [Fact]
        public void ApplyThenRestoreFromTheWindow()
        {
            using (var exe = new TempFolder())
            using (MainForm form = Open(exe))
            {
                form.ChangeLanguage(InterfaceLanguageMode.English);
                string menu = exe.Write("q2pro.menu", MenuEngineTests.English, Encoding.UTF8);
                form.Grid.Rows[1].Cells[2].Value = " Boomstick ";

                form.Show();
                form.ApplyButton.PerformClick();
                Assert.Contains("Boomstick style", File.ReadAllText(menu));
                Assert.Contains("en=Boomstick", Ini(exe));

                form.RestoreButton.PerformClick();
                Assert.Equal(MenuEngineTests.English, File.ReadAllText(menu));
                Assert.Equal(new[] {
                    "Apply completed: Files changed: 1, labels replaced: 4\r\nNew build baseline: q2pro.menu\r\nChanged: q2pro.menu (labels: 4)",
                    "Restore completed: Files restored: 1, not overwritten because of a new build or external changes: 0\r\nRestored: q2pro.menu" }, messages);
            }
        }

        [Fact]
        public void ResetPutsDefaultsInTheGridWithoutSaving()
        {
            using (var exe = new TempFolder())
            {
                exe.Write(IniStore.FileName, "[General]\r\nInterfaceLanguage=en\r\n[Railgun]\r\nen=Rail Rifle\r\n", Encoding.UTF8);
                using (MainForm form = Open(exe))
                {
                    form.Show();
                    form.ResetButton.PerformClick();

                    Assert.Equal("Railgun", form.Grid.Rows[9].Cells[2].Value);
                    Assert.Contains("en=Rail Rifle", Ini(exe));
                }
            }
        }

        [Fact]
        public void OpenGameFolderStartsExplorerOnTheResolvedFolder()
        {
            using (var exe = new TempFolder())
            using (var bin = new TempFolder())
            using (MainForm form = Open(exe))
            {
                string output = Path.Combine(bin.Path, "opened.txt");
                string explorer = bin.Write("explorer.exe", "#!/bin/sh\necho \"$*\" > '" + output + "'\n", Encoding.ASCII);
                System.Diagnostics.Process.Start("chmod", "+x '" + explorer + "'").WaitForExit();
                string path = Environment.GetEnvironmentVariable("PATH");
                Environment.SetEnvironmentVariable("PATH", bin.Path + ":" + path);
                try { form.OpenGameFolder().WaitForExit(); }
                finally { Environment.SetEnvironmentVariable("PATH", path); }

                Assert.Equal(exe.Path + "\n", File.ReadAllText(output));
            }
        }
    }
}
