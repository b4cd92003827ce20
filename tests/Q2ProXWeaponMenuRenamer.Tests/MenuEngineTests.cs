using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Q2ProXWeaponMenuRenamer.Tests
{
    public class MenuEngineTests
    {
        internal const string English =
            "title \"Weapons\"\n" +
            "pairs \"Shotgun style\" sg \"Shotgun\" \"Shotgun\" \"Railgun\" 1\n" +
            "bind \"Select Shotgun\" \"use shotgun\"\n" +
            "action \"Use Shotgun\" \"use shotgun\"\n" +
            "field --status \"Your shotgun\" --width 8 \"Tag\" tag // \"Shotgun\"\n";
        internal const string Russian =
            "toggle \"Подсветка дробовика\" a\r\n" +
            "action \"Атака с дробовиком\" \"use дробовик\"\r\n" +
            "range \"ДРОБОВИКИ\" n 0 2 1\r\n" +
            "values \"Выбор\" w \"Дробовик\" \"О дробовике\"\r\n";
        static readonly Encoding Utf8 = new UTF8Encoding(false);
        static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);
        static readonly UiText Text = new UiText(InterfaceLanguageMode.English);

        internal static Dictionary<string, WeaponNames> Names(string ru, string en)
        {
            Dictionary<string, WeaponNames> names = Weapons.Defaults();
            names["Shotgun"] = new WeaponNames { Ru = ru, En = en };
            return names;
        }

        static string Read(string path, Encoding encoding) { return encoding.GetString(File.ReadAllBytes(path)); }

        [Fact]
        public void ApplyRenamesVisibleLabelsInTheRightForm()
        {
            using (var game = new TempFolder())
            {
                string en = game.Write("q2pro.menu", English, Utf8);
                string ru = game.Write("baseq2/q2pro.menu.ru", Russian, Cp1251);

                List<string> log = MenuEngine.Apply(game.Path, Names("Обрез", "Boomstick"), Text);

                Assert.Equal("Files changed: 2, labels replaced: 9", log[0]);
                Assert.Contains("Changed: q2pro.menu (labels: 4)", log);
                Assert.Equal(
                    "title \"Weapons\"\n" +
                    "pairs \"Boomstick style\" sg \"Boomstick\" \"Shotgun\" \"Railgun\" 1\n" +
                    "bind \"Select Boomstick\" \"use shotgun\"\n" +
                    "action \"Use Shotgun\" \"use shotgun\"\n" +
                    "field --status \"Your boomstick\" --width 8 \"Tag\" tag // \"Shotgun\"\n", Read(en, Utf8));
                Assert.Equal(
                    "toggle \"Подсветка обреза\" a\r\n" +
                    "action \"Атака с обрезом\" \"use дробовик\"\r\n" +
                    "range \"ОБРЕЗЫ\" n 0 2 1\r\n" +
                    "values \"Выбор\" w \"Обрез\" \"Об обрезе\"\r\n", Read(ru, Cp1251));

                MenuEngine.Apply(game.Path, Names("Дробаш", "Scattergun"), Text);
                Assert.StartsWith("title \"Weapons\"\npairs \"Scattergun style\" sg \"Scattergun\"", Read(en, Utf8));
                Assert.Contains("range \"ДРОБАШИ\"", Read(ru, Cp1251));
            }
        }

        [Fact]
        public void ApplyInflectsAccusativeNounsAdjectivesAndStemsInTs()
        {
            using (var game = new TempFolder())
            {
                string menu = game.Write("q2pro.menu",
                    "toggle \"Выбрать гранату\" a\n" +
                    "toggle \"Подсветка ракетницы\" b\n" +
                    "toggle \"Подсветка дробовика\" c\n" +
                    "action \"Атака с дробовиком\" \"use shotgun\"\n" +
                    "range \"Дробовики\" n 0 2 1\n", Utf8);
                Dictionary<string, WeaponNames> names = Names("Легкий обрез", "Boomstick");
                names["HandGrenade"] = new WeaponNames { Ru = "Молния", En = "Lightning" };
                names["RocketLauncher"] = new WeaponNames { Ru = "Базука", En = "Bazooka" };

                MenuEngine.Apply(game.Path, names, Text);

                Assert.Equal(
                    "toggle \"Выбрать молнию\" a\n" +
                    "toggle \"Подсветка базуки\" b\n" +
                    "toggle \"Подсветка легкого обреза\" c\n" +
                    "action \"Атака с легким обрезом\" \"use shotgun\"\n" +
                    "range \"Легкие обрезы\" n 0 2 1\n", Read(menu, Utf8));
            }
        }

        [Fact]
        public void ApplyTakesANewBuildAsBaselineAndLeavesReadOnlyFiles()
        {
            using (var game = new TempFolder())
            {
                string menu = game.Write("q2pro.menu", English, Utf8);
                string locked = game.Write("q2pro_ro.menu2", English, Utf8);
                File.SetAttributes(locked, FileAttributes.ReadOnly);
                MenuEngine.Apply(game.Path, Names("Обрез", "Boomstick"), Text);
                File.WriteAllText(menu, "title \"Shotgun v2\"\n");

                List<string> log = MenuEngine.Apply(game.Path, Names("Обрез", "Boomstick"), Text);

                Assert.Equal(new[] { "Files changed: 1, labels replaced: 1", "New build baseline: q2pro.menu", "Changed: q2pro.menu (labels: 1)", "Read-only file: q2pro_ro.menu2" }, log);
                Assert.Equal("title \"Boomstick v2\"\n", File.ReadAllText(menu));
                Assert.Equal(English, File.ReadAllText(locked));
                MenuEngine.Restore(game.Path, Text);
                Assert.Equal("title \"Shotgun v2\"\n", File.ReadAllText(menu));
            }
        }

        [Fact]
        public void ApplyKeepsTheBomAndDefaultNames()
        {
            using (var game = new TempFolder())
            {
                string menu = game.Write("q2pro.menu", "\uFEFFtitle \"Пулемет и дробовик\"\n", Utf8);

                MenuEngine.Apply(game.Path, Names("Обрез", "Shotgun"), Text);

                Assert.Equal(new UTF8Encoding(true).GetBytes("\uFEFFtitle \"Пулемет и обрез\"\n"), File.ReadAllBytes(menu));
            }
        }

        [Fact]
        public void RestoreGivesBackTheOriginalBytes()
        {
            using (var game = new TempFolder())
            {
                string en = game.Write("q2pro.menu", English, Utf8);
                string ru = game.Write("q2pro.menu.ru", Russian, Cp1251);
                byte[] enOriginal = File.ReadAllBytes(en), ruOriginal = File.ReadAllBytes(ru);
                MenuEngine.Apply(game.Path, Names("Обрез", "Boomstick"), Text);

                Assert.Equal(new[] { "Files restored: 2, not overwritten because of a new build or external changes: 0", "Restored: q2pro.menu", "Restored: q2pro.menu.ru" }, MenuEngine.Restore(game.Path, Text));
                Assert.Equal(enOriginal, File.ReadAllBytes(en));
                Assert.Equal(ruOriginal, File.ReadAllBytes(ru));
                Assert.Equal("Already original: q2pro.menu", MenuEngine.Restore(game.Path, Text)[1]);
            }
        }

        [Fact]
        public void RestoreSkipsChangedFilesAndFilesWithoutBaseline()
        {
            using (var game = new TempFolder())
            {
                string menu = game.Write("q2pro.menu", English, Utf8);
                MenuEngine.Apply(game.Path, Names("Обрез", "Boomstick"), Text);
                File.WriteAllText(menu, "title \"Edited\"\n");
                game.Write("q2pro2.menu", English, Utf8);

                List<string> log = MenuEngine.Restore(game.Path, Text);

                Assert.Equal(new[] { "Files restored: 0, not overwritten because of a new build or external changes: 1", "Skipped (new build or external change): q2pro.menu", "No utility baseline: q2pro2.menu" }, log);
                Assert.Equal("title \"Edited\"\n", File.ReadAllText(menu));
            }
        }
    }
}
