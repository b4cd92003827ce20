using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Q2ProXWeaponMenuRenamer
{
    /// <summary>Apply and Restore over the q2pro*.menu files of a game folder.</summary>
    internal static class MenuEngine
    {
        /// <summary>
        /// Matches file names only, ignoring case: q2pro…menu, …menu2 and …menu.ru. For example,
        /// "Q2PRO_main.MENU" matches and "q2pro.menu.bak" does not.
        /// </summary>
        private static readonly Regex MenuFileRegex = new Regex(@"^q2pro.*\.menu(2|\.ru)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Commands whose first quoted argument after the options is a visible label. "title" is
        /// handled beside them in MarkVisible.
        /// </summary>
        private static readonly string[] NamedCommands = { "range", "pairs", "values", "strings", "toggle", "bind", "action", "field", "imagevalues" };

        /// <summary>
        /// Searches subfolders too, and the ordinal ignore-case sort keeps the log order the same
        /// between runs. A missing folder gives an empty list instead of an exception.
        /// </summary>
        internal static List<string> FindMenus(string folder)
        {
            if (!Directory.Exists(folder)) return new List<string>();
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Where(f => MenuFileRegex.IsMatch(Path.GetFileName(f)))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Renaming always starts from the stored original bytes, never from the file on disk, so a
        /// repeated Apply or one with new names does not pile edits on top of each other. State is
        /// saved once, after every file.
        /// </summary>
        internal static List<string> Apply(string gameFolder, Dictionary<string, WeaponNames> names, UiText text)
        {
            string statePath = Path.Combine(gameFolder, StateStore.FileName);
            BaselineState state = StateStore.Load(statePath);
            AliasMatcher ru = BuildMatcher(true), en = BuildMatcher(false);
            var log = new List<string>();
            int files = 0, labels = 0;
            foreach (string path in FindMenus(gameFolder))
            {
                string rel = RelativePath(gameFolder, path);
                byte[] current = File.ReadAllBytes(path);
                string hash = Hash(current);
                BaselineEntry entry;
                // A hash that matches neither stored hash means a new build or an outside edit.
                // The current file then becomes the new baseline and the earlier original is
                // dropped.
                if (!state.Entries.TryGetValue(rel, out entry) || (hash != entry.OriginalHash && hash != entry.AppliedHash))
                {
                    entry = new BaselineEntry { RelativePath = rel, OriginalBytes = current, OriginalHash = hash, AppliedHash = hash };
                    state.Entries[rel] = entry;
                    log.Add(text.Format(UiString.NewBaseline, rel));
                }
                // This check comes after the baseline is recorded, so a read-only file still has
                // its entry saved, with AppliedHash equal to its current hash.
                if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
                {
                    log.Add(text.Format(UiString.ReadOnlyFile, rel));
                    continue;
                }
                int replaced;
                byte[] result = Rename(entry.OriginalBytes, names, ru, en, out replaced);
                // Recorded so Restore can tell this output apart from later outside edits.
                entry.AppliedHash = Hash(result);
                // Equal hashes mean the file already holds this exact output, e.g. default names
                // on an original file, or the same Apply run twice. Skipping avoids a needless
                // rewrite.
                if (entry.AppliedHash == hash)
                {
                    log.Add(text.Format(UiString.UnchangedFile, rel));
                    continue;
                }
                AtomicFile.Write(path, result);
                files++;
                labels += replaced;
                log.Add(text.Format(UiString.ChangedFile, rel, replaced));
            }
            StateStore.Save(statePath, state);
            log.Insert(0, text.Format(UiString.ApplySummary, files, labels));
            return log;
        }

        /// <summary>
        /// Writes a file back only when it still holds exactly the last applied output. Entries are
        /// kept and the state file is not rewritten, so a later Apply still finds its baseline.
        /// </summary>
        internal static List<string> Restore(string gameFolder, UiText text)
        {
            BaselineState state = StateStore.Load(Path.Combine(gameFolder, StateStore.FileName));
            var log = new List<string>();
            int restored = 0, skipped = 0;
            foreach (string path in FindMenus(gameFolder))
            {
                string rel = RelativePath(gameFolder, path);
                string hash = Hash(File.ReadAllBytes(path));
                BaselineEntry entry;
                // Files with no entry and files already original count toward neither summary
                // number.
                if (!state.Entries.TryGetValue(rel, out entry))
                    log.Add(text.Format(UiString.NoBaseline, rel));
                else if (hash == entry.OriginalHash)
                    log.Add(text.Format(UiString.AlreadyOriginal, rel));
                else if (hash == entry.AppliedHash)
                {
                    AtomicFile.Write(path, entry.OriginalBytes);
                    restored++;
                    log.Add(text.Format(UiString.RestoredFile, rel));
                }
                else
                {
                    // Anything else is a new build or an outside change, and overwriting it would
                    // lose that content.
                    skipped++;
                    log.Add(text.Format(UiString.ExternalChangeSkipped, rel));
                }
            }
            log.Insert(0, text.Format(UiString.RestoreSummary, restored, skipped));
            return log;
        }

        /// <summary>Renames in the visible labels; every byte outside a changed label stays as it was.</summary>
        internal static byte[] Rename(byte[] bytes, Dictionary<string, WeaponNames> names, AliasMatcher ru, AliasMatcher en, out int replaced)
        {
            // Uses the same detection as the INI: UTF-8 with BOM, then strict UTF-8, then code
            // page 1251.
            Encoding encoding = IniStore.DetectIniEncoding(bytes);
            var info = new TextEncodingInfo { Encoding = encoding, Preamble = encoding.GetPreamble() };
            // The preamble is copied as it is and left out of the decoded text, so char positions
            // count from just after it.
            info.Offset = info.Preamble.Length;
            string text = info.Encoding.GetString(bytes, info.Offset, bytes.Length - info.Offset);
            var output = new MemoryStream();
            output.Write(info.Preamble, 0, info.Offset);
            // bytePos and charPos always mark the same point: the end of what has been copied so
            // far.
            int bytePos = info.Offset, charPos = 0;
            replaced = 0;
            foreach (QuoteSpan span in FindQuotes(text).Where(s => s.Visible))
            {
                string value = RenameLabel(span.Value, span.Ru, names, span.Ru ? ru : en);
                if (value == span.Value) continue;
                // The byte offset comes from counting the bytes of the text in between. For
                // example, "Бластер" is 7 chars, which is 14 UTF-8 bytes or 7 bytes in 1251.
                // Untouched bytes, line endings included, are copied from the input and never
                // re-encoded.
                int start = bytePos + info.Encoding.GetByteCount(text.Substring(charPos, span.Start - charPos));
                output.Write(bytes, bytePos, start - bytePos);
                byte[] label = info.Encoding.GetBytes(value);
                output.Write(label, 0, label.Length);
                // Steps over the old label's encoded length in the input.
                bytePos = start + info.Encoding.GetByteCount(span.Value);
                charPos = span.End;
                replaced++;
            }
            // Copies the tail after the last changed label. With no changes, the output equals the
            // input byte for byte.
            output.Write(bytes, bytePos, bytes.Length - bytePos);
            return output.ToArray();
        }

        /// <summary>
        /// English replacements copy the source's casing. Russian ones are also inflected to the
        /// case and number that were matched.
        /// </summary>
        internal static string RenameLabel(string value, bool ru, Dictionary<string, WeaponNames> names, AliasMatcher matcher)
        {
            string result = matcher.Regex.Replace(value, m =>
            {
                if (RussianMorphology.IsProtectedCommandOccurrence(value, m)) return m.Value;
                AliasMeaning meaning = matcher.Meanings[m.Value.ToLowerInvariant()];
                string name = ru ? names[meaning.Key].Ru : names[meaning.Key].En;
                // A name still equal to its default leaves the source text as it was, keeping its
                // own form and casing. The comparison is case-sensitive, so a name that differs
                // only in case counts as changed.
                if (name == matcher.DefaultNames[meaning.Key]) return m.Value;
                if (!ru) return RussianMorphology.ApplySourceCasing(m.Value, name, value, m.Index);
                RuAnalysis analysis = RussianMorphology.ResolveAnalysis(value, m, meaning);
                int caseIndex = 0;
                while ((analysis.CaseMask >> caseIndex) > 1) caseIndex++;
                string form = RussianMorphology.InflectPhrase(name, (RuCase)caseIndex, analysis.Number);
                return RussianMorphology.ApplySourceCasing(m.Value, form, value, m.Index);
            });
            // Prepositions are adjusted only when a Russian label actually changed.
            return ru && result != value ? RussianMorphology.FixPrepositions(result) : result;
        }

        /// <summary>
        /// English aliases are used exactly as written. Russian lemmas are expanded into every
        /// generated form.
        /// </summary>
        internal static AliasMatcher BuildMatcher(bool russian)
        {
            var matcher = new AliasMatcher
            {
                Meanings = new Dictionary<string, AliasMeaning>(),
                DefaultNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            };
            foreach (WeaponDef w in Weapons.All)
            {
                matcher.DefaultNames[w.Key] = russian ? w.RuDefault : w.EnDefault;
                if (!russian)
                {
                    foreach (string alias in w.EnAliases) Meaning(matcher, alias, w.Key);
                    continue;
                }
                foreach (string lemma in w.RuLemmas)
                    foreach (KeyValuePair<string, RuAnalysis> form in RussianMorphology.GenerateForms(lemma))
                    {
                        // Forms with the same number merge their case bits, so one spelling can
                        // stand for several cases.
                        AliasMeaning meaning = Meaning(matcher, form.Key, w.Key);
                        RuAnalysis same = meaning.Analyses.FirstOrDefault(a => a.Number == form.Value.Number);
                        if (same != null) same.CaseMask |= form.Value.CaseMask;
                        else meaning.Analyses.Add(form.Value);
                    }
            }
            // Longest aliases come first, so at any start position a phrase is tried before a
            // shorter alias that is its prefix, e.g. "BFG10K" before "BFG".
            string aliases = string.Join("|", matcher.Meanings.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape));
            // The lookarounds forbid matches inside words, e.g. "Blaster" inside "HyperBlaster".
            matcher.Regex = new Regex(@"(?<![\p{L}\p{N}])(?:" + aliases + @")(?![\p{L}\p{N}])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return matcher;
        }

        /// <summary>
        /// Keys are lowercased, so "Super Shotgun" and "Super shotgun" share one meaning. When two
        /// weapons share an alias, the first one in Weapons.All keeps it.
        /// </summary>
        private static AliasMeaning Meaning(AliasMatcher matcher, string alias, string key)
        {
            AliasMeaning meaning;
            if (!matcher.Meanings.TryGetValue(alias.ToLowerInvariant(), out meaning))
                matcher.Meanings[alias.ToLowerInvariant()] = meaning = new AliasMeaning { Key = key };
            return meaning;
        }

        /// <summary>
        /// Q2PRO menu syntax: one command a line, // and /* */ comments, a trailing
        /// backslash joins lines. Only quoted text is returned, marked Visible where
        /// the player sees it.
        /// </summary>
        internal static List<QuoteSpan> FindQuotes(string text)
        {
            var spans = new List<QuoteSpan>();
            var line = new List<object>();
            int i = 0;
            while (true)
            {
                // A line end hands the line's tokens to MarkVisible. At the end of the text this
                // runs one last time and then returns.
                if (i >= text.Length || text[i] == '\n')
                {
                    MarkVisible(line);
                    line.Clear();
                    if (i++ >= text.Length) return spans;
                }
                else if (text[i] == '\\' && LineEndsAt(text, i + 1))
                    i = text.IndexOf('\n', i) + 1;
                else if (char.IsWhiteSpace(text[i]))
                    i++;
                else if (string.CompareOrdinal(text, i, "//", 0, 2) == 0)
                    while (i < text.Length && text[i] != '\n') i++;
                else if (string.CompareOrdinal(text, i, "/*", 0, 2) == 0)
                {
                    int close = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = close < 0 ? text.Length : close + 2;
                }
                else if (text[i] == '"')
                {
                    // Quotes have no escapes. An unclosed quote stops at the line end and leaves
                    // the newline to end the command.
                    int end = text.IndexOfAny(new[] { '"', '\n' }, i + 1);
                    if (end < 0) end = text.Length;
                    string value = text.Substring(i + 1, end - i - 1);
                    // Start and End are char indices of the content, without the quotes.
                    var span = new QuoteSpan { Start = i + 1, End = end, Value = value, Ru = RussianMorphology.ContainsCyrillic(value) };
                    spans.Add(span);
                    line.Add(span);
                    i = end < text.Length && text[end] == '"' ? end + 1 : end;
                }
                else
                {
                    int start = i;
                    while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '"' && !(text[i] == '\\' && LineEndsAt(text, i + 1))) i++;
                    line.Add(text.Substring(start, i - start));
                }
            }
        }

        private static bool LineEndsAt(string text, int index)
        {
            if (index < text.Length && text[index] == '\r') index++;
            return index < text.Length && text[index] == '\n';
        }

        private static void MarkVisible(List<object> tokens)
        {
            // A quoted first token is not a command, so nothing on that line is shown.
            string command = tokens.Count > 0 ? tokens[0] as string : null;
            if (command == null) return;
            int i = 1;
            QuoteSpan status = null;
            // Options come before the label: --status takes one quoted argument, --width takes one
            // argument, and any other option takes none.
            while (i < tokens.Count && Token(tokens, i).StartsWith("--", StringComparison.Ordinal))
            {
                string option = Token(tokens, i++);
                if (option == "--status") status = Quote(tokens, i++);
                else if (option == "--width") i++;
            }
            if (command != "title" && !NamedCommands.Contains(command)) return;
            Show(Quote(tokens, i));
            if (command == "field") Show(status);
            // values shows every token from the second one after the label onward.
            if (command == "values") for (int k = i + 2; k < tokens.Count; k++) Show(Quote(tokens, k));
            // pairs shows every second token starting at i+2: for label, x, a, b, c, d it shows a
            // and c. Bare tokens are never shown, because Quote returns null for them.
            if (command == "pairs") for (int k = i + 2; k < tokens.Count; k += 2) Show(Quote(tokens, k));
        }

        private static string Token(List<object> tokens, int index)
        {
            QuoteSpan span = Quote(tokens, index);
            return span != null ? span.Value : (string)tokens[index];
        }

        private static QuoteSpan Quote(List<object> tokens, int index)
        {
            return index < tokens.Count ? tokens[index] as QuoteSpan : null;
        }

        private static void Show(QuoteSpan span)
        {
            if (span != null) span.Visible = true;
        }

        private static string RelativePath(string folder, string path)
        {
            // Expects path to begin with folder, as FindMenus paths do. It strips the folder and
            // one separator.
            return path.Substring(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1);
        }

        /// <summary>
        /// Lowercase hex SHA-256, 64 characters, compared as strings against the state file.
        /// </summary>
        internal static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }
    }
}
