/*
 * Holds the utility's persistent settings and the text it shows. This covers interface strings in
 * English or Russian, the fixed weapon table with its default names and alternative spellings, INI
 * load and save, and a binary store of original menu-file bytes. IniStore.LoadConfig starts from
 * AppConfig.Defaults and overlays only the keys it recognises, so a missing or partial INI still
 * yields a name for every weapon. SaveConfig and StateStore.Save both finish through
 * AtomicFile.Write. GameLocation turns the configured path into a folder, and UiText fixes its
 * language once, when it is constructed, through UiLanguagePolicy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Q2ProXWeaponMenuRenamer
{
    /// <summary>
    /// Maps an InterfaceLanguageMode to a yes/no Russian decision and converts the mode to and from
    /// its INI token. Auto is resolved against Windows rather than stored as a language.
    /// </summary>
    internal static class UiLanguagePolicy
    {
        private const int PrimaryLanguageMask = 0x3ff; // WinNT.h PRIMARYLANGID()
        private const int RussianPrimaryLanguage = 0x19; // WinNT.h LANG_RUSSIAN

        /// <summary>
        /// Returns the Windows LANGID of the current user's default UI language. Being a kernel32
        /// import, it only resolves on Windows.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern ushort GetUserDefaultUILanguage();

        /// <summary>
        /// Masking keeps only the primary-language bits, so every Russian sublanguage counts. For
        /// example, 0x0419 &amp; 0x3ff = 0x19 gives true, while 0x0409 gives 0x09 and false.
        /// </summary>
        internal static bool IsRussianUiLanguageId(int languageId)
        {
            return (languageId & PrimaryLanguageMask) == RussianPrimaryLanguage;
        }

        /// <summary>
        /// Explicit Russian or English wins outright. Auto, or any other enum value, queries
        /// Windows on each call.
        /// </summary>
        internal static bool IsRussian(InterfaceLanguageMode mode)
        {
            if (mode == InterfaceLanguageMode.Russian) return true;
            if (mode == InterfaceLanguageMode.English) return false;
            return IsRussianUiLanguageId(GetUserDefaultUILanguage());
        }

        /// <summary>
        /// Matching ignores case and accepts both short and long forms. Null, empty or unrecognised
        /// text yields Auto instead of an error, so a hand-edited InterfaceLanguage value cannot
        /// stop the INI from loading.
        /// </summary>
        internal static InterfaceLanguageMode Parse(string value)
        {
            if (string.Equals(value, "en", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "english", StringComparison.OrdinalIgnoreCase))
                return InterfaceLanguageMode.English;
            if (string.Equals(value, "ru", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "russian", StringComparison.OrdinalIgnoreCase))
                return InterfaceLanguageMode.Russian;
            return InterfaceLanguageMode.Auto;
        }

        /// <summary>
        /// Inverse of Parse. The three tokens written here read back as the same mode, because
        /// "auto" falls through to Parse's default.
        /// </summary>
        internal static string ToIni(InterfaceLanguageMode mode)
        {
            return mode == InterfaceLanguageMode.English ? "en"
                 : mode == InterfaceLanguageMode.Russian ? "ru"
                 : "auto";
        }
    }

    /// <summary>
    /// Resolves the language once, in the constructor. Picking a different language means building
    /// a new UiText instance.
    /// </summary>
    internal sealed class UiText
    {
        internal readonly InterfaceLanguageMode Mode;
        internal readonly bool IsRussian;

        internal UiText(InterfaceLanguageMode mode)
        {
            Mode = mode;
            // Computed once, so a later change to the Windows UI language is not seen by this
            // instance under Auto.
            IsRussian = UiLanguagePolicy.IsRussian(mode);
        }

        internal string Get(UiString key)
        {
            return IsRussian ? Russian(key) : English(key);
        }

        /// <summary>
        /// Both tables use the same placeholder indices for each key, so callers pass the same
        /// arguments in either language. The values must cover every index in the template, or
        /// string.Format throws FormatException. For example, ChangedFile needs two values: a name
        /// and a label count.
        /// </summary>
        internal string Format(UiString key, params object[] values)
        {
            return string.Format(Get(key), values);
        }

        /// <summary>
        /// Every UiString key needs a case here and in Russian. A key missing from either table
        /// throws ArgumentOutOfRangeException only when that language is active.
        /// </summary>
        private static string English(UiString key)
        {
            switch (key)
            {
                case UiString.WindowTitle: return "Q2PRO-X Weapon Menu Names v1.3";
                case UiString.Intro: return "Weapon names are replaced intelligently in all visible text in q2pro*.menu, q2pro*.menu2 and q2pro*.menu.ru, preserving grammatical form, number and capitalization. Commands, cvars and setting values are never changed.";
                case UiString.SettingsGroup: return "Settings";
                case UiString.LanguageLabel: return "Interface language:";
                case UiString.LanguageAuto: return "Auto (Windows)";
                case UiString.LanguageEnglish: return "English";
                case UiString.LanguageRussian: return "Russian";
                case UiString.GamePathLabel: return "Quake II folder:";
                case UiString.BrowseButton: return "Browse...";
                case UiString.ApplyPathButton: return "Use this folder";
                case UiString.UseExeFolderButton: return "Use EXE folder";
                case UiString.FolderDialogDescription: return "Select the Quake II folder that contains the game menu files";
                case UiString.RefreshButton: return "Refresh list";
                case UiString.WeaponColumn: return "Weapon";
                case UiString.RussianNameColumn: return "Russian name";
                case UiString.EnglishNameColumn: return "English name";
                case UiString.ApplyButton: return "Save INI and apply";
                case UiString.RestoreButton: return "Restore build names";
                case UiString.ResetButton: return "Reset fields to defaults";
                case UiString.OpenFolderButton: return "Open game folder";
                // Templates that contain {n} placeholders must go through Format, and Get returns
                // them with the braces still in place. The \r\n pairs produce two-line messages.
                case UiString.Note: return "INI: {0}\r\nRestore does not delete saved names. After installing a new build, click Apply again.";
                case UiString.SearchFolderAndCount: return "Menu search folder: {0}\r\nMenu files found: {1}";
                case UiString.SearchFolderOnlyAndCount: return "Active game folder: {0}\r\nMenu files found: {1}";
                case UiString.NoMenus: return "No menu files were found. Select your Quake II folder or keep the EXE inside the build.";
                case UiString.GridCommitError: return "The weapon name being edited could not be committed.";
                case UiString.EmptyNameError: return "{0}: the name is empty.";
                case UiString.LongNameError: return "{0}: maximum length is 64 characters.";
                case UiString.InvalidNameError: return "{0}: quotes, backslashes and line breaks are not allowed.";
                case UiString.InvalidFolderError: return "The selected Quake II folder does not exist:\r\n{0}";
                case UiString.ErrorTitle: return "Error";
                case UiString.ApplyCompleteTitle: return "Apply completed";
                case UiString.ApplySummary: return "Files changed: {0}, labels replaced: {1}";
                case UiString.RestoreCompleteTitle: return "Restore completed";
                case UiString.RestoreSummary: return "Files restored: {0}, not overwritten because of a new build or external changes: {1}";
                case UiString.NewBaseline: return "New build baseline: {0}";
                case UiString.ReadOnlyFile: return "Read-only file: {0}";
                case UiString.ChangedFile: return "Changed: {0} (labels: {1})";
                case UiString.UnchangedFile: return "Unchanged: {0}";
                case UiString.NoBaseline: return "No utility baseline: {0}";
                case UiString.AlreadyOriginal: return "Already original: {0}";
                case UiString.ExternalChangeSkipped: return "Skipped (new build or external change): {0}";
                case UiString.RestoredFile: return "Restored: {0}";
                default: throw new ArgumentOutOfRangeException("key");
            }
        }

        /// <summary>
        /// Mirrors English key for key, with the same placeholder indices, so Format behaves the
        /// same in either language.
        /// </summary>
        private static string Russian(UiString key)
        {
            switch (key)
            {
                case UiString.WindowTitle: return "Q2PRO-X — названия оружия в меню v1.3";
                case UiString.Intro: return "Названия оружия логически заменяются во всех видимых текстах q2pro*.menu, q2pro*.menu2 и q2pro*.menu.ru: с тем же падежом, числом и регистром. Команды, cvar и значения настроек не меняются.";
                case UiString.SettingsGroup: return "Настройки";
                case UiString.LanguageLabel: return "Язык интерфейса:";
                case UiString.LanguageAuto: return "Авто (Windows)";
                case UiString.LanguageEnglish: return "Английский";
                case UiString.LanguageRussian: return "Русский";
                case UiString.GamePathLabel: return "Папка Quake II:";
                case UiString.BrowseButton: return "Выбрать...";
                case UiString.ApplyPathButton: return "Использовать папку";
                case UiString.UseExeFolderButton: return "Папка с EXE";
                case UiString.FolderDialogDescription: return "Выбери папку Quake II, в которой находятся menu-файлы игры";
                case UiString.RefreshButton: return "Обновить список";
                case UiString.WeaponColumn: return "Оружие";
                case UiString.RussianNameColumn: return "Название RU";
                case UiString.EnglishNameColumn: return "Название EN";
                case UiString.ApplyButton: return "Сохранить INI и применить";
                case UiString.RestoreButton: return "Восстановить названия сборки";
                case UiString.ResetButton: return "Стандартные значения в поля";
                case UiString.OpenFolderButton: return "Открыть папку игры";
                case UiString.Note: return "INI: {0}\r\n«Восстановить» не удаляет сохранённые имена. После новой сборки снова нажми «Применить».";
                case UiString.SearchFolderAndCount: return "Папка поиска меню: {0}\r\nНайдено menu-файлов: {1}";
                case UiString.SearchFolderOnlyAndCount: return "Активная папка игры: {0}\r\nНайдено menu-файлов: {1}";
                case UiString.NoMenus: return "Menu-файлы не найдены. Выбери папку Quake II или оставь EXE внутри сборки.";
                case UiString.GridCommitError: return "Не удалось подтвердить редактируемое название оружия.";
                case UiString.EmptyNameError: return "{0}: название пустое.";
                case UiString.LongNameError: return "{0}: максимум 64 символа.";
                case UiString.InvalidNameError: return "{0}: кавычки, обратный слеш и переводы строк запрещены.";
                case UiString.InvalidFolderError: return "Выбранная папка Quake II не существует:\r\n{0}";
                case UiString.ErrorTitle: return "Ошибка";
                case UiString.ApplyCompleteTitle: return "Применение завершено";
                case UiString.ApplySummary: return "Файлов изменено: {0}, подписей заменено: {1}";
                case UiString.RestoreCompleteTitle: return "Восстановление завершено";
                case UiString.RestoreSummary: return "Файлов восстановлено: {0}, не перезаписано из-за новой сборки или внешних изменений: {1}";
                case UiString.NewBaseline: return "Новая основа сборки: {0}";
                case UiString.ReadOnlyFile: return "Файл только для чтения: {0}";
                case UiString.ChangedFile: return "Изменён: {0} (подписей: {1})";
                case UiString.UnchangedFile: return "Без изменений: {0}";
                case UiString.NoBaseline: return "Нет нашей резервной основы: {0}";
                case UiString.AlreadyOriginal: return "Уже штатный: {0}";
                case UiString.ExternalChangeSkipped: return "Не тронут (новая сборка или внешнее изменение): {0}";
                case UiString.RestoredFile: return "Восстановлен: {0}";
                default: throw new ArgumentOutOfRangeException("key");
            }
        }
    }
    /// <summary>
    /// Key is the INI section name and the key of the Names dictionary. RuDefault and EnDefault
    /// seed Weapons.Defaults. The two arrays hold alternative spellings per language, as listed in
    /// Weapons.All.
    /// </summary>
    internal sealed class WeaponDef
    {
        internal readonly string Key;
        internal readonly string RuDefault;
        internal readonly string EnDefault;
        internal readonly string[] RuLemmas;
        internal readonly string[] EnAliases;

        internal WeaponDef(string key, string ruDefault, string enDefault, string[] ruLemmas, string[] enAliases)
        {
            Key = key; RuDefault = ruDefault; EnDefault = enDefault; RuLemmas = ruLemmas; EnAliases = enAliases;
        }
    }

    /// <summary>
    /// Mutable on purpose: LoadConfig overwrites Ru and En in place on the objects that
    /// Weapons.Defaults created.
    /// </summary>
    internal sealed class WeaponNames
    {
        internal string Ru;
        internal string En;
    }

    /// <summary>
    /// InterfaceLanguage starts at the enum's zero value. An empty GamePath makes
    /// GameLocation.Resolve fall back to the storage root.
    /// </summary>
    internal sealed class AppSettings
    {
        internal InterfaceLanguageMode InterfaceLanguage;
        internal string GamePath = "";
    }

    internal sealed class AppConfig
    {
        internal AppSettings Settings;
        internal Dictionary<string, WeaponNames> Names;
        /// <summary>
        /// Builds a new settings object and a new dictionary on every call, so callers may mutate
        /// the result without affecting other callers.
        /// </summary>
        internal static AppConfig Defaults()
        {
            return new AppConfig { Settings = new AppSettings(), Names = Weapons.Defaults() };
        }
    }

    internal static class GameLocation
    {
        /// <summary>
        /// Empty or whitespace input uses storageRoot. Otherwise surrounding spaces and then quotes
        /// are stripped and %VAR% references expanded. A relative result is joined to storageRoot,
        /// and Path.GetFullPath normalises it, throwing on malformed paths. A path naming an
        /// existing file becomes its folder, so choosing the game EXE works. The result need not
        /// exist, since DirectoryInfo does not check.
        /// </summary>
        internal static string Resolve(string storageRoot, string configuredPath)
        {
            string raw = string.IsNullOrWhiteSpace(configuredPath)
                ? storageRoot
                : Environment.ExpandEnvironmentVariables(configuredPath.Trim().Trim('"'));
            if (!Path.IsPathRooted(raw)) raw = Path.Combine(storageRoot, raw);
            raw = Path.GetFullPath(raw);
            if (File.Exists(raw)) raw = Path.GetDirectoryName(raw);

            var dir = new DirectoryInfo(raw);
            // A folder named q2pro-x directly inside baseq2 is lifted to that baseq2. For example,
            // ...\baseq2\q2pro-x resolves to ...\baseq2, while ...\q2pro-x elsewhere stays
            // unchanged.
            if (dir.Name.Equals("q2pro-x", StringComparison.OrdinalIgnoreCase) &&
                dir.Parent != null && dir.Parent.Name.Equals("baseq2", StringComparison.OrdinalIgnoreCase))
                return dir.Parent.FullName;
            return dir.FullName;
        }
    }

    internal static class Weapons
    {
        /// <summary>
        /// Array order sets the order of weapon sections that SaveConfig writes. Keys must be
        /// unique and must differ ignoring case, or Defaults would silently merge two entries.
        /// </summary>
        internal static readonly WeaponDef[] All = new[]
        {
            new WeaponDef("Blaster", "Бластер", "Blaster", new[] { "бластер" }, new[]{ "Blaster" }),
            new WeaponDef("Shotgun", "Дробовик", "Shotgun", new[] { "дробовик" }, new[]{ "Shotgun" }),
            new WeaponDef("SuperShotgun", "Супер-дробовик", "Super Shotgun", new[] { "супер-дробовик", "супердробовик" }, new[]{ "Super Shotgun", "Super shotgun", "S.Shotgun" }),
            new WeaponDef("Machinegun", "Пулемёт", "Machinegun", new[] { "пулемёт", "пулемет" }, new[]{ "Machinegun", "Machine gun" }),
            new WeaponDef("Chaingun", "Чейнган", "Chaingun", new[] { "цепной пулемёт", "цепной пулемет", "чейнган" }, new[]{ "Chaingun", "Chain gun" }),
            new WeaponDef("HandGrenade", "Граната", "Hand Grenade", new[] { "ручная граната", "граната" }, new[]{ "Hand Grenade", "Hand grenade", "Grenades" }),
            new WeaponDef("GrenadeLauncher", "Гранатомёт", "Grenade Launcher", new[] { "гранатомёт", "гранатомет" }, new[]{ "Grenade Launcher", "Grenade launcher" }),
            new WeaponDef("RocketLauncher", "Ракетомёт", "Rocket Launcher", new[] { "ракетомёт", "ракетомет", "ракетница" }, new[]{ "Rocket Launcher", "Rocket launcher" }),
            new WeaponDef("HyperBlaster", "Гипербластер", "HyperBlaster", new[] { "гипербластер" }, new[]{ "HyperBlaster", "Hyperblaster", "Hyper Blaster" }),
            new WeaponDef("Railgun", "Рейлган", "Railgun", new[] { "рейлган" }, new[]{ "Railgun", "Rail gun" }),
            new WeaponDef("BFG10K", "BFG10K", "BFG10K", new[] { "BFG10K", "BFG" }, new[]{ "BFG10K", "BFG" })
        };

        internal static Dictionary<string, WeaponNames> Defaults()
        {
            // Case-insensitive, so an INI section such as [shotgun] still matches the Shotgun key
            // in LoadConfig.
            var d = new Dictionary<string, WeaponNames>(StringComparer.OrdinalIgnoreCase);
            foreach (WeaponDef w in All) d[w.Key] = new WeaponNames { Ru = w.RuDefault, En = w.EnDefault };
            return d;
        }
    }

    internal static class IniStore
    {
        /// <summary>
        /// Plain INI layout: a [General] section holds the interface settings, and each weapon has
        /// its own section named by its Key, with ru= and en= values.
        /// </summary>
        internal const string FileName = "Q2PRO-X Weapon Names.ini";

        /// <summary>
        /// Reads line by line, and the most recent [section] header decides where each key applies.
        /// Lines before any header fall under the empty section, which matches neither General nor
        /// a weapon, so they are ignored, as are unknown sections and keys. A repeated key
        /// overwrites the earlier value.
        /// </summary>
        internal static AppConfig LoadConfig(string path)
        {
            AppConfig config = AppConfig.Defaults();
            if (!File.Exists(path)) return config;
            string section = "";
            foreach (string raw in File.ReadAllLines(path, DetectIniEncoding(path)))
            {
                string line = raw.Trim();
                // Only whole-line comments are recognised. A ; or # later in a line stays part of
                // the value.
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                // Splits on the first '=', so values may contain '='. Lines with no '=', or with
                // '=' in the first column (an empty key), are skipped.
                int eq = line.IndexOf('='); if (eq <= 0) continue;
                string k = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
                if (section.Equals("General", StringComparison.OrdinalIgnoreCase))
                {
                    if (k.Equals("InterfaceLanguage", StringComparison.OrdinalIgnoreCase)) config.Settings.InterfaceLanguage = UiLanguagePolicy.Parse(v);
                    else if (k.Equals("GamePath", StringComparison.OrdinalIgnoreCase)) config.Settings.GamePath = v;
                }
                else if (config.Names.ContainsKey(section))
                {
                    // An empty value keeps the default name rather than blanking it. For example,
                    // "ru=" leaves Бластер in place for [Blaster].
                    if (k.Equals("ru", StringComparison.OrdinalIgnoreCase) && v.Length > 0) config.Names[section].Ru = v;
                    if (k.Equals("en", StringComparison.OrdinalIgnoreCase) && v.Length > 0) config.Names[section].En = v;
                }
            }
            return config;
        }

        internal static Dictionary<string, WeaponNames> Load(string path) { return LoadConfig(path).Names; }

        /// <summary>
        /// Original v1.0 INIs were written with the system ANSI code page. Read
        /// valid UTF-8 as UTF-8, but preserve legacy Cyrillic as Windows-1251.
        /// </summary>
        private static Encoding DetectIniEncoding(string path)
        {
            return DetectIniEncoding(File.ReadAllBytes(path));
        }

        /// <summary>
        /// A UTF-8 BOM wins outright. Otherwise a decoder that throws on invalid input acts as a
        /// validator. Pure ASCII passes and is read as UTF-8, which decodes it the same way as 1251
        /// would. Any byte sequence that is not valid UTF-8 falls back to code page 1251.
        /// </summary>
        internal static Encoding DetectIniEncoding(byte[] bytes)
        {
            if (bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf)
                return new UTF8Encoding(true);
            try
            {
                // The decoded string is discarded, because only whether decoding throws matters
                // here.
                new UTF8Encoding(false, true).GetString(bytes);
                return new UTF8Encoding(false);
            }
            catch (DecoderFallbackException)
            {
                return Encoding.GetEncoding(1251);
            }
        }

        /// <summary>
        /// On first run the defaults are written out so the user gets an editable file. An existing
        /// file is read but never rewritten here.
        /// </summary>
        internal static AppConfig LoadOrCreateConfig(string path)
        {
            AppConfig config = LoadConfig(path);
            if (!File.Exists(path)) SaveConfig(path, config);
            return config;
        }

        internal static Dictionary<string, WeaponNames> LoadOrCreate(string path) { return LoadOrCreateConfig(path).Names; }

        /// <summary>
        /// config.Names must hold every Key in Weapons.All, or the dictionary indexer throws
        /// KeyNotFoundException. Names whose keys are not in Weapons.All are not written. A null
        /// GamePath is written as an empty value, which Resolve later treats as the storage root.
        /// </summary>
        internal static void SaveConfig(string path, AppConfig config)
        {
            var sb = new StringBuilder();
            sb.AppendLine("; Q2PRO-X Weapon Menu Names");
            sb.AppendLine("; UTF-8. Stored beside the EXE; keep this file when replacing the utility or game build.");
            sb.AppendLine("; UTF-8. Хранится рядом с EXE; сохрани файл при замене утилиты или сборки игры.");
            sb.AppendLine("; Restore / Восстановление не удаляет сохранённые настройки и названия.");
            sb.AppendLine();
            sb.AppendLine("[General]");
            sb.Append("InterfaceLanguage=").AppendLine(UiLanguagePolicy.ToIni(config.Settings.InterfaceLanguage));
            sb.Append("GamePath=").AppendLine(config.Settings.GamePath ?? "");
            sb.AppendLine("SearchSubfolders=1");
            foreach (WeaponDef w in Weapons.All)
            {
                WeaponNames n = config.Names[w.Key];
                sb.AppendLine(); sb.Append('[').Append(w.Key).AppendLine("]");
                sb.Append("ru=").AppendLine(n.Ru); sb.Append("en=").AppendLine(n.En);
            }
            // Written as UTF-8 with a BOM, so DetectIniEncoding takes its BOM branch on the next
            // load.
            AtomicFile.Write(path, new UTF8Encoding(true).GetBytes(sb.ToString()));
        }
        /// <summary>
        /// Starts from AppConfig.Defaults, so the General section is written with the default
        /// language and an empty GamePath, replacing whatever the file held before.
        /// </summary>
        internal static void Save(string path, Dictionary<string, WeaponNames> values)
        {
            AppConfig config = AppConfig.Defaults();
            config.Names = values;
            SaveConfig(path, config);
        }
    }

    internal static class AtomicFile
    {
        /// <summary>Replace without losing the original if the process is interrupted.</summary>
        internal static void Write(string path, byte[] data)
        {
            // A bare file name has no directory part, so the current directory is used instead.
            string dir = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(dir)) dir = ".";
            Directory.CreateDirectory(dir);
            // The temporary file sits in the target's own directory, so the later move or replace
            // stays on one volume. The GUID keeps concurrent writers from colliding.
            string temp = Path.Combine(dir, "." + Path.GetFileName(path) + ".tmp-" + Guid.NewGuid().ToString("N"));
            string rollback = temp + ".rollback";
            // The full new content exists on disk before the target is touched. If this write
            // fails, the existing file is left as it was.
            File.WriteAllBytes(temp, data);
            try
            {
                // With no existing target, a rename is enough and there is nothing to roll back.
                if (!File.Exists(path)) { File.Move(temp, path); return; }
                try
                {
                    // File.Replace swaps the new content in and keeps the old file as a backup at
                    // rollback. The true argument tolerates metadata-merge errors. Once the swap
                    // succeeds, the backup is no longer needed.
                    File.Replace(temp, path, rollback, true);
                    if (File.Exists(rollback)) File.Delete(rollback);
                }
                catch (Exception ex)
                {
                    // Only IOException and PlatformNotSupportedException take the copy fallback.
                    // Anything else, including UnauthorizedAccessException, propagates unchanged.
                    if (!(ex is IOException || ex is PlatformNotSupportedException)) throw;
                    // The old content is saved first, so that a failed overwrite in the next step
                    // can be undone.
                    File.Copy(path, rollback, true);
                    try {
                        File.Copy(temp, path, true); File.Delete(temp); File.Delete(rollback);
                    } catch {
                        // Puts the old bytes back, then rethrows so the caller still sees the
                        // failure.
                        if (File.Exists(rollback)) File.Copy(rollback, path, true);
                        throw;
                    }
                }
            }
            finally
            {
                // Runs on every path. After a successful Move or Replace, the temporary file is
                // already gone, and these checks simply find nothing.
                if (File.Exists(temp)) File.Delete(temp);
                if (File.Exists(rollback)) File.Delete(rollback);
            }
        }
    }

    /// <summary>
    /// One record per menu file: RelativePath is the lookup key, OriginalBytes the saved content,
    /// and two hash strings for comparison.
    /// </summary>
    internal sealed class BaselineEntry
    {
        internal string RelativePath;
        internal byte[] OriginalBytes;
        internal string OriginalHash;
        internal string AppliedHash;
    }

    /// <summary>
    /// Path keys ignore case, to match Windows file-name comparison.
    /// </summary>
    internal sealed class BaselineState { internal readonly Dictionary<string, BaselineEntry> Entries = new Dictionary<string, BaselineEntry>(StringComparer.OrdinalIgnoreCase); }

    /// <summary>
    /// Binary layout, written with BinaryWriter: the magic string, an Int32 count, then for each
    /// entry three length-prefixed UTF-8 strings (path, original hash, applied hash), an Int32 byte
    /// length and the bytes themselves.
    /// </summary>
    internal static class StateStore
    {
        internal const string FileName = ".Q2PRO-X Weapon Menu Names.state";
        private const string Magic = "Q2PXWMN2";

        /// <summary>
        /// Any problem yields an empty state rather than an exception or a partly filled one. That
        /// covers a wrong magic, a count outside 0 to 10000, a length outside 0 to 64 MiB, a short
        /// read or any read error. Duplicate paths keep the last entry.
        /// </summary>
        internal static BaselineState Load(string path)
        {
            var state = new BaselineState();
            if (!File.Exists(path)) return state;
            try
            {
                using (var br = new BinaryReader(File.OpenRead(path), Encoding.UTF8))
                {
                    if (br.ReadString() != Magic) return state;
                    int count = br.ReadInt32();
                    if (count < 0 || count > 10000) return new BaselineState();
                    for (int i = 0; i < count; i++)
                    {
                        var item = new BaselineEntry();
                        item.RelativePath = br.ReadString();
                        item.OriginalHash = br.ReadString();
                        item.AppliedHash = br.ReadString();
                        int length = br.ReadInt32();
                        if (length < 0 || length > 64 * 1024 * 1024) return new BaselineState();
                        item.OriginalBytes = br.ReadBytes(length);
                        // ReadBytes returns fewer bytes at the end of the stream instead of
                        // throwing, so this check is what catches a truncated file.
                        if (item.OriginalBytes.Length != length) return new BaselineState();
                        state.Entries[item.RelativePath] = item;
                    }
                }
            }
            catch { return new BaselineState(); }
            return state;
        }

        /// <summary>
        /// Every entry must have non-null strings and bytes, because BinaryWriter.Write throws
        /// ArgumentNullException on null. The whole file is built in a separate temporary file and
        /// then handed to AtomicFile.Write.
        /// </summary>
        internal static void Save(string path, BaselineState state)
        {
            string temp = path + ".build-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var bw = new BinaryWriter(File.Create(temp), Encoding.UTF8))
                {
                    bw.Write(Magic); bw.Write(state.Entries.Count);
                    // Sorting by path means the same state always produces the same bytes. The
                    // count written just above matches the number of entries Load expects to read.
                    foreach (BaselineEntry item in state.Entries.Values.OrderBy(e => e.RelativePath, StringComparer.OrdinalIgnoreCase))
                    {
                        bw.Write(item.RelativePath); bw.Write(item.OriginalHash); bw.Write(item.AppliedHash);
                        bw.Write(item.OriginalBytes.Length); bw.Write(item.OriginalBytes);
                    }
                }
                // Keep the historical hidden baseline intact until the new one is
                // fully built. Replacing it early can strand real originals if a
                // user cancels mid-update or a disk write fails moments later.
                AtomicFile.Write(path, File.ReadAllBytes(temp));
            }
            finally
            {
                // Removes the temporary build file whether or not the atomic write succeeded.
                if (File.Exists(temp)) File.Delete(temp);
            }

            // Hidden metadata is best-effort UI polish. It must never turn a
            // committed baseline update into a false failure if Windows denies
            // this specific attribute change.
            try { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden); } catch { }
        }
    }

    /// <summary>
    /// Mutable data holders with no behaviour of their own. Every field stays null, zero or false
    /// until something assigns it.
    /// </summary>
    internal sealed class TextEncodingInfo { internal Encoding Encoding; internal byte[] Preamble; internal int Offset; }

    internal sealed class QuoteSpan
    {
        internal int Start;
        internal int End;
        internal string Value;
        internal bool Ru;
        internal bool Visible;
    }

    internal sealed class AliasMatcher
    {
        internal Regex Regex;
        internal Dictionary<string, AliasMeaning> Meanings;
        internal Dictionary<string, string> DefaultNames;
    }
}
