/*
 * Inflects Russian words and short phrases into the six cases and two numbers using ending rules
 * plus a small table of irregular nouns, and picks the case an occurrence in running text needs.
 * GenerateForms walks all twelve case/number combinations through InflectPhrase and tags each form
 * with a RuAnalysis whose CaseMask holds one bit per case; AliasMeaning groups such analyses under
 * a key. For a match inside text, ResolveAnalysis and ResolveCase look at the single word right
 * before it to choose a case, and ApplySourceCasing carries the matched text's casing onto the
 * replacement. FixPrepositions adjusts о/об to the following letter, and
 * IsProtectedCommandOccurrence detects matches that follow a console command word.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Q2ProXWeaponMenuRenamer
{
enum UiString
{
    WindowTitle, Intro, SettingsGroup, LanguageLabel, LanguageAuto, LanguageEnglish, LanguageRussian,
    GamePathLabel, BrowseButton, ApplyPathButton, UseExeFolderButton, FolderDialogDescription, RefreshButton,
    WeaponColumn, RussianNameColumn, EnglishNameColumn, ApplyButton, RestoreButton, ResetButton,
    OpenFolderButton, Note, SearchFolderAndCount, SearchFolderOnlyAndCount, NoMenus, GridCommitError,
    EmptyNameError, LongNameError, InvalidNameError, InvalidFolderError, ErrorTitle, ApplyCompleteTitle,
    ApplySummary, RestoreCompleteTitle, RestoreSummary, NewBaseline, ReadOnlyFile, ChangedFile,
    UnchangedFile, NoBaseline, AlreadyOriginal, ExternalChangeSkipped, RestoredFile
}

enum InterfaceLanguageMode
{
    Auto,
    English,
    Russian
}

enum RuCase
{
    Nominative,
    Genitive,
    Dative,
    Accusative,
    Instrumental,
    Prepositional
}

enum RuNumber
{
    Singular,
    Plural
}

sealed class RuAnalysis
{
    internal RuNumber Number;
    /// <summary>
    /// Bit 1 &lt;&lt; (int)RuCase marks each case this form can stand for, so one analysis may
    /// cover several cases.
    /// </summary>
    internal int CaseMask;
}

sealed class AliasMeaning
{
    internal string Key;
    /// <summary>
    /// ResolveAnalysis ORs every analysis mask here to learn which cases this meaning can take.
    /// </summary>
    internal List<RuAnalysis> Analyses = new List<RuAnalysis>();
}

static class RussianMorphology
{
    /// <summary>
    /// Bits 0 to 5 set (binary 111111), one bit for each of the six RuCase values.
    /// </summary>
    internal const int AllCasesMask = 63;

    /// <summary>
    /// Splits text into runs of letters and digits; spaces and punctuation between them are never
    /// rewritten.
    /// </summary>
    static readonly Regex WordRegex = new Regex(@"[\p{L}\p{N}]+", RegexOptions.CultureInvariant);
    /// <summary>
    /// Ё and ё fall outside the А-я range, so they are listed separately.
    /// </summary>
    static readonly Regex CyrillicRegex = new Regex(@"[А-Яа-яЁё]", RegexOptions.CultureInvariant);
    /// <summary>
    /// Each array holds twelve forms: singular Nominative to Prepositional at 0 to 5, then plural
    /// at 6 to 11, matching the index InflectNoun computes. Lookup uses the lowercased word, so е
    /// and ё spellings count as different keys.
    /// </summary>
    static readonly Dictionary<string, string[]> Irregular = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        { "оружие", new[] { "оружие", "оружия", "оружию", "оружие", "оружием", "оружии", "оружия", "оружий", "оружиям", "оружия", "оружиями", "оружиях" } },
        { "ружьё", new[] { "ружьё", "ружья", "ружью", "ружьё", "ружьём", "ружье", "ружья", "ружей", "ружьям", "ружья", "ружьями", "ружьях" } },
        { "огонь", new[] { "огонь", "огня", "огню", "огонь", "огнём", "огне", "огни", "огней", "огням", "огни", "огнями", "огнях" } },
        { "пламя", new[] { "пламя", "пламени", "пламени", "пламя", "пламенем", "пламени", "пламена", "пламён", "пламенам", "пламена", "пламенами", "пламенах" } }
    };

    /// <summary>
    /// Yields twelve pairs, singular first and then plural, in RuCase order. Identical forms for
    /// different cases come out as separate pairs with different single-bit masks, so a caller
    /// grouping by form can collect several analyses for one string.
    /// </summary>
    internal static IEnumerable<KeyValuePair<string, RuAnalysis>> GenerateForms(string lemma)
    {
        for (int numberIndex = 0; numberIndex < 2; numberIndex++)
        {
            for (int caseIndex = 0; caseIndex < 6; caseIndex++)
            {
                RuNumber number = (RuNumber)numberIndex;
                RuCase grammaticalCase = (RuCase)caseIndex;
                string form = InflectPhrase(lemma, grammaticalCase, number);
                yield return new KeyValuePair<string, RuAnalysis>(form, new RuAnalysis { Number = number, CaseMask = 1 << caseIndex });
            }
        }
    }

    /// <summary>
    /// The head is the last word containing Cyrillic and is declined as a noun; other Cyrillic
    /// words are declined as adjectives if they look like one, otherwise only lowercased;
    /// non-Cyrillic words are left as they are. Example, genitive singular: "Тяжёлый пулемёт"
    /// becomes "тяжёлого пулемёта", because the default consonant branch adds "а" and the "ый"
    /// branch gives "ого".
    /// </summary>
    internal static string InflectPhrase(string phrase, RuCase grammaticalCase, RuNumber number)
    {
        MatchCollection matches = WordRegex.Matches(phrase);
        int headIndex = -1;
        for (int index = matches.Count - 1; index >= 0; index--)
        {
            if (ContainsCyrillic(matches[index].Value))
            {
                headIndex = index;
                break;
            }
        }

        // A phrase with no Cyrillic word, such as a purely Latin name, comes back unchanged in
        // every case and number.
        if (headIndex < 0)
            return phrase;

        StringBuilder builder = new StringBuilder(phrase);
        for (int index = matches.Count - 1; index >= 0; index--)
        {
            Match match = matches[index];
            if (!ContainsCyrillic(match.Value))
                continue;

            string replacement;
            if (index == headIndex)
                replacement = InflectNoun(match.Value, grammaticalCase, number);
            else if (LooksLikeAdjective(match.Value))
                replacement = InflectAdjective(match.Value, grammaticalCase, number);
            else
                replacement = match.Value.ToLowerInvariant();

            // Matches are replaced from right to left, so a replacement of a different length
            // cannot shift the Index of any match still to be processed.
            builder.Remove(match.Index, match.Length);
            builder.Insert(match.Index, replacement);
        }

        return builder.ToString();
    }

    /// <summary>
    /// The returned analysis always carries exactly the resolved case bit, even when it falls back
    /// to an analysis that lacks it. Example: analyses {Singular, Genitive} and {Plural,
    /// Nominative} give available 3; after "для" the case is Genitive, wanted 2, and the first
    /// analysis matches, so the result is Singular Genitive.
    /// </summary>
    internal static RuAnalysis ResolveAnalysis(string text, Match match, AliasMeaning meaning)
    {
        int available = 0;
        foreach (RuAnalysis analysis in meaning.Analyses)
            available |= analysis.CaseMask;

        RuCase grammaticalCase = ResolveCase(text, match, available);
        int wanted = 1 << (int)grammaticalCase;
        RuAnalysis selected = meaning.Analyses.FirstOrDefault(a => (a.CaseMask & wanted) != 0);
        if (selected == null)
            selected = meaning.Analyses.Count == 0 ? new RuAnalysis { Number = RuNumber.Singular, CaseMask = wanted } : meaning.Analyses[0];
        return new RuAnalysis { Number = selected.Number, CaseMask = wanted };
    }

    /// <summary>
    /// Only the single word directly before the match counts, with nothing but whitespace between
    /// them, so punctuation in between makes the trigger lists below ignored. Trigger words win
    /// even if their case is missing from availableMask.
    /// </summary>
    internal static RuCase ResolveCase(string text, Match match, int availableMask)
    {
        string before = text.Substring(0, match.Index);
        Match tokenMatch = Regex.Match(before, @"(?i)(?:^|[^\p{L}])([\p{L}ёЁ]+)\s*$", RegexOptions.CultureInvariant);
        if (tokenMatch.Success)
        {
            string token = tokenMatch.Groups[1].Value.ToLowerInvariant();
            if (In(token, "без", "для", "до", "из", "от", "у", "возле", "вокруг", "после", "кроме", "около"))
                return RuCase.Genitive;
            if (In(token, "к"))
                return RuCase.Dative;
            if (In(token, "с", "со", "над", "под", "перед", "между"))
                return RuCase.Instrumental;
            if (In(token, "о", "об", "обо", "при"))
                return RuCase.Prepositional;
            if (In(token, "про", "через"))
                return RuCase.Accusative;
            if (In(token, "предикт", "прогноз", "интервал", "громкость", "цвет", "звук", "подсветка", "настройка", "настройки", "выстрел"))
                return RuCase.Genitive;
            if (In(token, "выбрать", "показывать", "подсвечивать", "отслеживать", "включить", "использовать"))
                return RuCase.Accusative;
        }

        // Fallback without a trigger: a lone available case, else Nominative if present, else the
        // lowest set bit. Example: mask 10 (Genitive and Instrumental) gives Genitive; mask 0 ends
        // in Nominative.
        RuCase singleCase;
        if (TrySingleCase(availableMask, out singleCase))
            return singleCase;
        if ((availableMask & 1) != 0)
            return RuCase.Nominative;

        for (int index = 0; index < 6; index++)
        {
            if ((availableMask & (1 << index)) != 0)
                return (RuCase)index;
        }

        return RuCase.Nominative;
    }

    /// <summary>
    /// An all-uppercase source gives an all-uppercase target and an all-lowercase source gives a
    /// lowercased target. Mixed casing is lowercased after a trigger word or when the first letter
    /// is lower, otherwise only the first letter is raised. Example: "Пулемёт" with target
    /// "пулемёта" stays lowercase after "для" and becomes "Пулемёта" at the start of text.
    /// </summary>
    internal static string ApplySourceCasing(string source, string target, string text, int matchIndex)
    {
        List<char> letters = source.Where(char.IsLetter).ToList();

        if (letters.Count == 0)
            return target;
        if (letters.All(char.IsUpper))
            return target.ToUpperInvariant();
        if (letters.All(char.IsLower))
            return LowercaseNatural(target);

        bool lowerContext = false;
        string before = text.Substring(0, matchIndex);
        Match tokenMatch = Regex.Match(before, @"(?i)(?:^|[^\p{L}])([\p{L}ёЁ]+)\s*$", RegexOptions.CultureInvariant);
        if (tokenMatch.Success)
        {
            string token = tokenMatch.Groups[1].Value.ToLowerInvariant();
            // This list is the union of all trigger words in ResolveCase; a word added there
            // belongs here too, or its matches keep a capital after it.
            lowerContext = In(token, "без", "для", "до", "из", "от", "у", "возле", "вокруг", "после", "кроме", "около", "к", "с", "со", "над", "под", "перед", "между", "о", "об", "обо", "при", "про", "через", "предикт", "прогноз", "интервал", "громкость", "цвет", "звук", "подсветка", "настройка", "настройки", "выстрел", "выбрать", "показывать", "подсвечивать", "отслеживать", "включить", "использовать");
        }

        char firstLetter = letters[0];
        if (lowerContext || char.IsLower(firstLetter))
            return LowercaseNatural(target);

        return ChangeFirstLetter(target, true);
    }

    /// <summary>
    /// Turns "о" before a vowel into "об" and "об" before a consonant into "о", keeping a capital
    /// first letter. Example: "о оружии" becomes "об оружии" and "Об пулемёте" becomes "О
    /// пулемёте".
    /// </summary>
    internal static string FixPrepositions(string value)
    {
        value = Regex.Replace(value, @"(?i)\bо\s+(?=[аеёиоуыэюя])", match => char.IsUpper(match.Value[0]) ? "Об " : "об ", RegexOptions.CultureInvariant);
        value = Regex.Replace(value, @"(?i)\bоб\s+(?=[бвгджзйклмнпрстфхцчшщ])", match => char.IsUpper(match.Value[0]) ? "О " : "о ", RegexOptions.CultureInvariant);
        return value;
    }

    /// <summary>
    /// True when the match directly follows use, set, reset, toggle, bind or exec plus whitespace,
    /// in any letter case.
    /// </summary>
    internal static bool IsProtectedCommandOccurrence(string value, Match match)
    {
        string before = value.Substring(0, match.Index);
        return Regex.IsMatch(before, @"(?i)\b(?:use|set|reset|toggle|bind|exec)\s+$", RegexOptions.CultureInvariant);
    }

    static string InflectNoun(string original, RuCase grammaticalCase, RuNumber number)
    {
        string lower = original.ToLowerInvariant();
        // Words with a digit, acronyms of at least two uppercase letters such as "РПГ", and words
        // ending in и, ы, у, ю or э are returned with their original casing in every case and
        // number.
        bool indeclinable = original.Any(char.IsDigit) || (original.Where(char.IsLetter).Count() >= 2 && original.Where(char.IsLetter).All(char.IsUpper)) || (lower.EndsWith("и") || lower.EndsWith("ы") || lower.EndsWith("у") || lower.EndsWith("ю") || lower.EndsWith("э"));
        if (indeclinable)
            return original;

        string[] irregular;
        if (Irregular.TryGetValue(lower, out irregular))
            return irregular[(number == RuNumber.Plural ? 6 : 0) + (int)grammaticalCase];

        if (number == RuNumber.Plural)
            return InflectNounPlural(lower, grammaticalCase);

        if (grammaticalCase == RuCase.Nominative)
            return lower;

        if (lower.EndsWith("ия"))
        {
            // Example: "артиллерия" gives genitive "артиллерии" and instrumental "артиллерией".
            string stem = lower.Substring(0, lower.Length - 2);
            return Pick(grammaticalCase, lower, stem + "ии", stem + "ии", stem + "ию", stem + "ией", stem + "ии");
        }
        if (lower.EndsWith("ие"))
        {
            string stem = lower.Substring(0, lower.Length - 2);
            return Pick(grammaticalCase, lower, stem + "ия", stem + "ию", lower, stem + "ием", stem + "ии");
        }
        if (lower.EndsWith("ий"))
        {
            string stem = lower.Substring(0, lower.Length - 2);
            return Pick(grammaticalCase, lower, stem + "ия", stem + "ию", lower, stem + "ием", stem + "ии");
        }

        // Singular endings are chosen by the last letter; any other ending is declined as a hard
        // masculine, e.g. "пулемёт" dative "пулемёту", instrumental "пулемётом".
        char last = lower[lower.Length - 1];
        string root = lower.Substring(0, lower.Length - 1);
        if (last == 'а')
        {
            // After г, к, х, ж, ч, ш or щ the ending is и: "пушка" gives "пушки", "ракета" gives
            // "ракеты".
            string genitive = root + (NeedsI(root) ? "и" : "ы");
            return Pick(grammaticalCase, lower, genitive, root + "е", root + "у", root + "ой", root + "е");
        }
        if (last == 'я')
            return Pick(grammaticalCase, lower, root + "и", root + "е", root + "ю", root + "ей", root + "е");
        if (last == 'ь')
        {
            // Only the four endings IsFeminineSoft lists take the feminine soft pattern; any other
            // ь noun is declined like a masculine.
            if (IsFeminineSoft(lower))
                return Pick(grammaticalCase, lower, root + "и", root + "и", lower, root + "ью", root + "и");
            return Pick(grammaticalCase, lower, root + "я", root + "ю", lower, root + "ем", root + "е");
        }
        if (last == 'й')
            return Pick(grammaticalCase, lower, root + "я", root + "ю", lower, root + "ем", root + "е");
        if (last == 'о')
            return Pick(grammaticalCase, lower, root + "а", root + "у", lower, root + "ом", root + "е");
        if (last == 'е' || last == 'ё')
            return Pick(grammaticalCase, lower, root + "я", root + "ю", lower, root + "ем", root + "е");
        return Pick(grammaticalCase, lower, lower + "а", lower + "у", lower, lower + "ом", lower + "е");
    }

    /// <summary>
    /// Each ending fixes a nominative, a genitive, a stem and a soft flag; dative, instrumental and
    /// prepositional add я- or а- endings to the stem. Accusative always equals nominative.
    /// </summary>
    static string InflectNounPlural(string word, RuCase grammaticalCase)
    {
        char last = word[word.Length - 1];
        string root = word.Substring(0, word.Length - 1);
        string nominative;
        string genitive;
        string stem;
        bool soft;
        if (last == 'а')
        {
            nominative = root + (NeedsI(root) ? "и" : "ы");
            genitive = root;
            // Inserts a vowel before a final к: "пушка" gives genitive "пушек" because ш is in the
            // list, while "ракета" just drops its ending to "ракет".
            if (root.EndsWith("к") && root.Length >= 2)
            {
                char before = root[root.Length - 2];
                genitive = root.Substring(0, root.Length - 1) + ("жшчщй".IndexOf(before) >= 0 ? "ек" : "ок");
            }
            stem = root;
            soft = false;
        }
        else if (last == 'я')
        {
            nominative = root + "и";
            genitive = root + "ь";
            stem = root;
            soft = true;
        }
        else if (last == 'й')
        {
            nominative = root + "и";
            genitive = root + "ев";
            stem = root;
            soft = true;
        }
        else if (last == 'ь')
        {
            nominative = root + "и";
            genitive = root + "ей";
            stem = root;
            soft = true;
        }
        else if (last == 'о')
        {
            nominative = root + "а";
            genitive = root;
            stem = root;
            soft = false;
        }
        else if (last == 'е' || last == 'ё')
        {
            nominative = root + "я";
            genitive = root + "й";
            stem = root;
            soft = true;
        }
        else
        {
            // Consonant endings: "пулемёт" gives "пулемёты", "пулемётов", "пулемётам".
            nominative = word + (NeedsI(word) ? "и" : "ы");
            genitive = word + "ов";
            stem = word;
            soft = false;
        }

        if (grammaticalCase == RuCase.Nominative || grammaticalCase == RuCase.Accusative)
            return nominative;
        if (grammaticalCase == RuCase.Genitive)
            return genitive;
        if (grammaticalCase == RuCase.Dative)
            return stem + (soft ? "ям" : "ам");
        if (grammaticalCase == RuCase.Instrumental)
            return stem + (soft ? "ями" : "ами");
        return stem + (soft ? "ях" : "ах");
    }

    /// <summary>
    /// Groups endings into masculine (ый, ой, ий), feminine (ая, яя), neuter (ое, ее) and plural
    /// (ые, ие). Masculine and neuter accusative equal the nominative. A word matching no group is
    /// returned lowercased.
    /// </summary>
    static string InflectAdjective(string original, RuCase grammaticalCase, RuNumber number)
    {
        string lower = original.ToLowerInvariant();
        if (lower.EndsWith("ый") || lower.EndsWith("ой") || lower.EndsWith("ий"))
        {
            string stem = lower.Substring(0, lower.Length - 2);
            // ий after г, к or х stays hard: "лёгкий" gives "лёгкого", yet the instrumental still
            // takes "им" through NeedsI, giving "лёгким".
            bool soft = lower.EndsWith("ий") && "гкх".IndexOf(stem.LastOrDefault()) < 0;
            if (number == RuNumber.Plural)
                return AdjectivePlural(stem, soft, grammaticalCase);
            return Pick(grammaticalCase, lower, stem + (soft ? "его" : "ого"), stem + (soft ? "ему" : "ому"), lower, stem + (soft || NeedsI(stem) ? "им" : "ым"), stem + (soft ? "ем" : "ом"));
        }
        if (lower.EndsWith("ая") || lower.EndsWith("яя"))
        {
            string stem = lower.Substring(0, lower.Length - 2);
            bool soft = lower.EndsWith("яя");
            if (number == RuNumber.Plural)
                return AdjectivePlural(stem, soft, grammaticalCase);
            string fem = stem + (soft ? "ей" : "ой");
            return Pick(grammaticalCase, lower, fem, fem, stem + (soft ? "юю" : "ую"), fem, fem);
        }
        if (lower.EndsWith("ое") || lower.EndsWith("ее"))
        {
            string stem = lower.Substring(0, lower.Length - 2);
            bool soft = lower.EndsWith("ее");
            if (number == RuNumber.Plural)
                return AdjectivePlural(stem, soft, grammaticalCase);
            return Pick(grammaticalCase, lower, stem + (soft ? "его" : "ого"), stem + (soft ? "ему" : "ому"), lower, stem + (soft || NeedsI(stem) ? "им" : "ым"), stem + (soft ? "ем" : "ом"));
        }
        // A word already in plural form is declined as plural whatever number is requested.
        if (lower.EndsWith("ые") || lower.EndsWith("ие"))
        {
            string stem = lower.Substring(0, lower.Length - 2);
            bool soft = lower.EndsWith("ие");
            return AdjectivePlural(stem, soft, grammaticalCase);
        }
        return lower;
    }

    static string AdjectivePlural(string stem, bool soft, RuCase grammaticalCase)
    {
        // Stems ending in г, к, х, ж, ч, ш or щ also take the soft endings: "лёгк" gives "лёгкие",
        // "лёгких". Instrumental is the only case left for the final line.
        soft = soft || NeedsI(stem);
        string nominative = stem + (soft ? "ие" : "ые");
        if (grammaticalCase == RuCase.Nominative || grammaticalCase == RuCase.Accusative)
            return nominative;
        if (grammaticalCase == RuCase.Genitive || grammaticalCase == RuCase.Prepositional)
            return stem + (soft ? "их" : "ых");
        if (grammaticalCase == RuCase.Dative)
            return stem + (soft ? "им" : "ым");
        return stem + (soft ? "ими" : "ыми");
    }

    /// <summary>
    /// The parameter order matches the RuCase values 0 to 5, so the enum value indexes the array
    /// directly.
    /// </summary>
    static string Pick(RuCase grammaticalCase, string nominative, string genitive, string dative, string accusative, string instrumental, string prepositional)
    {
        string[] values = { nominative, genitive, dative, accusative, instrumental, prepositional };
        return values[(int)grammaticalCase];
    }

    static bool LooksLikeAdjective(string word)
    {
        string lower = word.ToLowerInvariant();
        // Unlike InflectAdjective, "ие" is not in this list, so in InflectPhrase a non-head word
        // ending in "ие" is only lowercased.
        return lower.EndsWith("ый") || lower.EndsWith("ой") || lower.EndsWith("ий") || lower.EndsWith("ая") || lower.EndsWith("яя") || lower.EndsWith("ое") || lower.EndsWith("ее") || lower.EndsWith("ые");
    }

    static bool IsFeminineSoft(string word)
    {
        return word.EndsWith("дробь") || word.EndsWith("площадь") || word.EndsWith("мощь") || word.EndsWith("тень");
    }

    static bool NeedsI(string stem)
    {
        // An empty stem counts as not needing и.
        if (string.IsNullOrEmpty(stem))
            return false;
        return "гкхжчшщ".IndexOf(stem[stem.Length - 1]) >= 0;
    }

    internal static bool ContainsCyrillic(string value)
    {
        return CyrillicRegex.IsMatch(value);
    }

    static bool TrySingleCase(int mask, out RuCase grammaticalCase)
    {
        grammaticalCase = RuCase.Nominative;
        // mask & (mask - 1) clears the lowest set bit, so zero means exactly one bit. Example: 4
        // gives 0 and Dative; 6 gives 4, so it returns false.
        if (mask == 0 || (mask & (mask - 1)) != 0)
            return false;
        for (int index = 0; index < 6; index++)
        {
            if ((mask & (1 << index)) != 0)
            {
                grammaticalCase = (RuCase)index;
                return true;
            }
        }
        return false;
    }

    static bool In(string value, params string[] candidates)
    {
        return candidates.Contains(value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Changes only the first letter and leaves the rest as it is. When lowering, a word that has
    /// digits and whose letters are all uppercase keeps its casing.
    /// </summary>
    static string ChangeFirstLetter(string value, bool upper)
    {
        for (int index = 0; index < value.Length; index++)
        {
            if (!char.IsLetter(value[index]))
                continue;
            // The word runs through letters, digits and hyphens, so a hyphenated name counts as
            // one unit for the digit and uppercase test.
            string rest = Regex.Match(value.Substring(index), @"^[\p{L}\p{N}-]+").Value;
            if (!upper && rest.Any(char.IsDigit) && rest.Where(char.IsLetter).All(char.IsUpper))
                return value;
            char c = upper ? char.ToUpperInvariant(value[index]) : char.ToLowerInvariant(value[index]);
            if (c == value[index])
                return value;
            return value.Substring(0, index) + c + value.Substring(index + 1);
        }
        return value;
    }

    static string LowercaseNatural(string value)
    {
        MatchCollection matches = WordRegex.Matches(value);
        StringBuilder builder = new StringBuilder(value);
        for (int index = matches.Count - 1; index >= 0; index--)
        {
            Match match = matches[index];
            List<char> letters = match.Value.Where(char.IsLetter).ToList();
            // Keeps acronyms: at least two letters, all uppercase, and either at most five letters
            // or containing a digit. Example: "РПГ" stays, "BFG10K" stays, and "ПУЛЕМЁТ", with
            // seven letters and no digit, becomes "пулемёт".
            bool preserve = letters.Count >= 2 && letters.All(char.IsUpper) && (letters.Count <= 5 || match.Value.Any(char.IsDigit));
            if (preserve)
                continue;
            string replacement = match.Value.ToLowerInvariant();
            builder.Remove(match.Index, match.Length);
            builder.Insert(match.Index, replacement);
        }
        return builder.ToString();
    }
}
}
