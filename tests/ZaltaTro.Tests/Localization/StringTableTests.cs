/*
 * Tests the localization string tables. One test builds a locale catalog over a preferences file
 * in a temp directory and checks that switching the current locale changes what a key returns. The
 * other scans the solution's C# and XAML sources for looked-up keys, checks that each is in the
 * English table, and checks that the zh-TW table has exactly the same key set.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Localization;

public class StringTableTests
{
    [Fact]
    public void The_catalog_offers_english_and_taiwanese_chinese_and_switching_relabels()
    {
        using var dir = new TempDir();
        var catalog = new LocaleCatalog(new UserPreferenceStore(dir["preferences.json"]));

        Assert.Equal(["en", "zh-TW"], catalog.SupportedLocales.Order());
        Assert.Equal("Log out", catalog.Get("profileTab.logout"));
        catalog.CurrentLocale = "zh-TW";
        Assert.Equal("登出", catalog.Get("profileTab.logout"));
        Assert.Contains("ann@example.com", string.Format(catalog.Get("profileTab.signedInAs"), "ann@example.com"));
    }

    [Fact]
    public void Every_key_the_code_looks_up_is_in_both_tables()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "ZaltaTro.sln"))) root = Path.GetDirectoryName(root)!;
        Dictionary<string, string> Table(string locale) => JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(root, "001_ZaltaTroCore/src/Localization", $"Strings.{locale}.json")))!;
        var english = Table("en");
        // Group 1 captures the string literal passed to Get, L or Loc in C#, and group 2 captures
        // the key after LocKey in a XAML {loc:LocKey ...} markup extension.
        var lookup = new Regex(@"\b(?:Get|L|Loc)\(\s*""([^""]*)""|\{loc:LocKey\s+([^}\s]+)");
        // Only dotted keys that start with a lowercase letter count, such as profileTab.logout, so
        // other literal arguments to those calls are not checked against the table.
        var keyShape = new Regex(@"^[a-z][A-Za-z0-9]*(\.[A-Za-z0-9_]+)+$");
        var generated = new[] { "bin", "obj" }.Select(d => Path.DirectorySeparatorChar + d + Path.DirectorySeparatorChar);

        var missing = new[] { "001_ZaltaTroCore", "002_ZaltaTroSyncAgent", "003_ZaltaTroApp" }
            .SelectMany(p => Directory.EnumerateFiles(Path.Combine(root, p), "*", SearchOption.AllDirectories))
            .Where(f => (f.EndsWith(".cs") || f.EndsWith(".xaml")) && !generated.Any(f.Contains))
            .SelectMany(f => lookup.Matches(File.ReadAllText(f)))
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
            .Where(k => keyShape.IsMatch(k) && !english.ContainsKey(k))
            .Distinct().Order().ToList();

        Assert.True(missing.Count == 0, $"{missing.Count} keys missing from Strings.en.json: {string.Join(", ", missing)}");
        // Comparing the sorted key sequences catches a key that is present in one table but
        // missing from the other.
        Assert.Equal(english.Keys.Order(), Table("zh-TW").Keys.Order());
    }
}
