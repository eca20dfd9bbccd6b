using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PipSetup;

// All the words the installer can say, in every language it speaks.
//
// The installer reads the display language Windows is set to and says every
// word in it; English is the fallback, so a language that has not been
// written here yet is not left blank.
static class Words
{
    // The culture Windows shows its own words in.
    static readonly string Culture =
        System.Globalization.CultureInfo.CurrentUICulture.Name;

    /// <summary>
    /// Chosen must stay above Text: field initializers run in the order written, and Load reads
    /// Chosen. With the two swapped, Load would see Chosen as null and every window would stay
    /// English.
    /// </summary>
    static readonly string Chosen = Choose(Culture);

    static readonly Dictionary<string, string> Text = Load();

    // The font the installer draws with. Segoe UI has no Chinese or Japanese
    // or Korean, so with it set those would show as empty boxes; the font
    // Windows ships for that language has them.
    public static string FontName => Chosen switch
    {
        "zh-CN" => "Microsoft YaHei UI",
        "zh-TW" => "Microsoft JhengHei UI",
        "ja" => "Yu Gothic UI",
        "ko" => "Malgun Gothic",
        _ => "Segoe UI",
    };

    // Arabic, Hebrew, Persian, Urdu read from the right, and a window
    // in their words says so by how its words and their signs face.
    public static bool RightToLeft =>
        Regex.IsMatch(Chosen, "^(ar|he|fa|ur)(-|$)",
            RegexOptions.IgnoreCase);

    // Every language file that was written, by what it is called.
    static IEnumerable<string> Languages() =>
        Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .Where(n => n.StartsWith("words.") && n.EndsWith(".json"))
            .Select(n => n[6..^5]);

    /// <summary>
    /// Chinese always maps to one of the two Chinese files. Any other language tries the full
    /// culture name, then the part before the first dash. For example, "pt-BR" tries "pt-BR" first,
    /// then "pt".
    /// </summary>
    static string Choose(string culture)
    {
        // The lowered copy is only for the Chinese prefix tests and the split. The full-name match
        // compares the original culture ignoring case.
        string c = culture.ToLowerInvariant();
        // Resource names look like "words.zh-TW.json". Cutting 6 characters from the front and 5
        // from the back leaves "zh-TW".
        var languages = Languages().ToList();

        // Same script, told apart: Simplified and Traditional read as
        // entirely different languages to a person who writes either.
        string? language =
            c.StartsWith("zh-tw") || c.StartsWith("zh-hk")
                || c.StartsWith("zh-mo") || c.StartsWith("zh-hant")
                    ? "zh-TW"
            : c.StartsWith("zh")
                ? "zh-CN"
                : languages.FirstOrDefault(
                      n => n.Equals(culture, StringComparison.OrdinalIgnoreCase))
                  ?? languages.FirstOrDefault(
                      n => n.Equals(
                          c.Split('-')[0], StringComparison.OrdinalIgnoreCase));

        // zh-TW and zh-CN are picked before the file list is consulted, so they are checked here
        // too. Without that file embedded, the choice drops to English.
        return language is not null && languages.Contains(language)
            ? language
            : "en";
    }

    static Dictionary<string, string> Read(string language)
    {
        using var file = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream($"words.{language}.json");
        // A missing resource gives an empty table rather than throwing. T then shows each key
        // itself.
        if (file is null) return [];
        // Malformed JSON throws here, inside the static initializer, so the first use of Words
        // fails.
        using var doc = JsonDocument.Parse(file);
        return doc.RootElement.EnumerateObject()
            .Where(p => p.Value.ValueKind == JsonValueKind.String)
            .ToDictionary(p => p.Name, p => p.Value.GetString() ?? "");
    }

    // English first: everything stays, only what has been translated changes.
    static Dictionary<string, string> Load()
    {
        // Only keys English already has can be replaced. A key found only in another language file
        // is ignored, and a blank translation keeps the English.
        Dictionary<string, string> text = Read("en");
        if (Chosen != "en")
            foreach ((string key, string value) in Read(Chosen))
                if (!string.IsNullOrWhiteSpace(value) && text.ContainsKey(key))
                    text[key] = value;
        return text;
    }

    /// <summary>
    /// An unknown key is shown as itself, so a missing phrase is visible rather than blank.
    /// </summary>
    static string T(string key) =>
        Text.TryGetValue(key, out string? text) ? text : key;

    // A sentence with its own words in it, written as the file wrote them.
    static string F(string key, params (string, string)[] values) =>
        values.Aggregate(T(key),
            (text, v) => text.Replace("{" + v.Item1 + "}", v.Item2));

    public static string Title => T("title");
    public static string Intro => T("intro");
    public static string Version(string v) =>
        F("version", ("v", v));
    public static string Checks => T("checks");
    public static string Install => T("install");
    public static string Update => T("update");
    public static string Close => T("close");
    public static string Installing => T("installing");
    public static string Done => T("done");
    public static string Failed(string why) =>
        F("failed", ("why", why));
    public static string PelmezoFound(string build, string folder) =>
        F("pelmezoFound", ("build", build), ("folder", folder));
    public static string PelmezoMissing => T("pelmezoMissing");
    /// <summary>
    /// Pairs are replaced in order. A build or folder value that itself contains "{v}" would be
    /// rewritten by the later pair.
    /// </summary>
    public static string PelmezoNear(string build, string folder, string v) =>
        F("pelmezoNear", ("build", build), ("folder", folder), ("v", v));
    public static string PelmezoTooOld(string v, string min) =>
        F("pelmezoTooOld", ("v", v), ("min", min));
    public static string PelmezoRunning => T("pelmezoRunning");
    public static string WebView2Ok => T("webView2Ok");
    public static string WebView2Missing => T("webView2Missing");
    public static string Get => T("get");
    public static string ClaudeOk => T("claudeOk");
    public static string ClaudeMissing => T("claudeMissing");
    public static string ClaudeInstall => T("claudeInstall");
    public static string ClaudeSignedIn => T("claudeSignedIn");
    public static string ClaudeSignedOut => T("claudeSignedOut");
    public static string ClaudeUnknown => T("claudeUnknown");
    public static string ClaudeOptional => T("claudeOptional");
    public static string CodexOk => T("codexOk");
    public static string CodexSignedOut => T("codexSignedOut");
    public static string CodexUnknown => T("codexUnknown");
    public static string CodexMissing => T("codexMissing");
    public static string CodexGet => T("codexGet");
    public static string SignIn => T("signIn");
    public static string Recheck => T("recheck");
    public static string GitOk => T("gitOk");
    public static string GitMissing => T("gitMissing");
    public static string Required => T("required");
    public static string LicenceNote => T("licenceNote");
    public static string LicenceLink => T("licenceLink");
    public static string LicenceAccept => T("licenceAccept");
    public static string RemoveTitle => T("removeTitle");
    public static string RemoveConfirm => T("removeConfirm");
    public static string Removed => T("removed");
    public static string NoPayload => T("noPayload");
}
