using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Tests.Strings;

public class StringTableTests
{
    private static readonly Regex Call = new(@"\bSR\.(Get|Format|GetForCulture)\(");
    private static readonly Regex Literal = new(@"""([^""\\]+)""");
    private static readonly Regex XamlKey = new(@"\{loc:Tr\s+([A-Za-z0-9_.]+)\}");

    [Fact]
    public void Every_key_the_source_uses_has_a_text_in_both_languages_that_formats_with_its_arguments()
    {
        var calls = ScanSourceCalls();
        Assert.True(calls.Count > 900, $"only {calls.Count} SR calls found");
        try
        {
            // Each language's own table must hold every key, so Chinese never falls back to the
            // neutral English table.
            var tables = new ResourceManager("PrintSplitter.Domain.Localization.Strings", typeof(SR).Assembly);
            foreach (var (language, table) in new[] { (AppLocalization.EnglishUsCode, CultureInfo.InvariantCulture), (AppLocalization.ChineseSimplifiedCode, CultureInfo.GetCultureInfo("zh-CN")) })
            {
                AppLocalization.ApplyLanguage(language);
                var entries = tables.GetResourceSet(table, true, false)!;
                var missing = calls.Select(call => call.Key).Distinct().Where(key => SR.Get(key) == key || entries.GetString(key) is null).ToList();
                Assert.True(missing.Count == 0, $"{language} lacks: {string.Join(", ", missing)}");
                foreach (var (key, _, arguments) in calls.Where(call => call.Method == "Format" && call.Arguments > 0))
                {
                    // string.Format throws on a placeholder index at or beyond the argument count,
                    // and on an unescaped brace.
                    var exception = Record.Exception(() => string.Format(SR.Get(key), new object[arguments]));
                    Assert.True(exception is null, $"{language} {key} with {arguments} argument(s): {exception?.Message}");
                }
            }

            AppLocalization.ApplyLanguage(AppLocalization.EnglishUsCode);
            var english = SR.Get("App.OfflineBackup.Title");
            AppLocalization.ApplyLanguage(AppLocalization.ChineseSimplifiedCode);
            Assert.NotEqual(english, SR.Get("App.OfflineBackup.Title"));
        }
        finally
        {
            AppLocalization.ResetToDefaultForTests();
        }
    }

    /// <summary>
    /// Every SR call and XAML Tr label in the seven projects under src: its literal key, the
    /// method, and the number of arguments after the key.
    /// </summary>
    private static List<(string Key, string Method, int Arguments)> ScanSourceCalls()
    {
        var root = FindRepositoryRoot();
        var calls = new List<(string, string, int)>();
        foreach (var folder in root.GetDirectories("src").Single().GetDirectories())
        {
            foreach (var file in folder.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(folder.FullName, file.FullName).Split(Path.DirectorySeparatorChar);
                if (file.Extension is not (".cs" or ".xaml") || relative.Contains("obj") || relative.Contains("bin")) continue;
                var text = File.ReadAllText(file.FullName);
                foreach (Match match in Call.Matches(text))
                {
                    // The key argument may pick between literal keys, as in a ? "A" : "B".
                    var arguments = SplitArguments(text, match.Index + match.Length);
                    foreach (Match key in Literal.Matches(arguments[0]))
                    {
                        calls.Add((key.Groups[1].Value, match.Groups[1].Value, arguments.Count - 1));
                    }
                }
                // A XAML label names its key in the Tr markup extension, which reads it through SR.
                if (file.Extension == ".xaml") foreach (Match match in XamlKey.Matches(text)) calls.Add((match.Groups[1].Value, "Get", 0));
            }
        }

        return calls;
    }

    /// <summary>
    /// Walks up from the test binaries to the folder holding PrintSplitter.sln; when they are built
    /// outside the repository (an artifacts path elsewhere), walks up from this source file instead.
    /// </summary>
    private static DirectoryInfo FindRepositoryRoot([CallerFilePath] string sourceFile = "")
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(sourceFile)! })
        {
            for (var directory = new DirectoryInfo(start); directory is not null; directory = directory.Parent)
            {
                if (File.Exists(Path.Combine(directory.FullName, "PrintSplitter.sln"))) return directory;
            }
        }

        throw new DirectoryNotFoundException("PrintSplitter.sln");
    }

    /// <summary>
    /// Splits a call's arguments at the top-level commas, from the position after the opening
    /// parenthesis up to the closing one, skipping string and character literals.
    /// </summary>
    private static List<string> SplitArguments(string text, int position)
    {
        var arguments = new List<string>();
        var depth = 0;
        for (int start = position, i = position; ; i++)
        {
            switch (text[i])
            {
                case '"' or '\'':
                    i = SkipLiteral(text, i);
                    break;
                case '(' or '[' or '{':
                    depth++;
                    break;
                case ')' or ',' when depth == 0:
                    arguments.Add(text[start..i]);
                    if (text[i] == ')') return arguments;
                    start = i + 1;
                    break;
                case ')' or ']' or '}':
                    depth--;
                    break;
            }
        }
    }

    /// <summary>
    /// Returns the position of the quote that closes the string or character literal opening at
    /// start; verbatim strings double their quotes instead of using backslash escapes.
    /// </summary>
    private static int SkipLiteral(string text, int start)
    {
        var quote = text[start];
        var verbatim = quote == '"' && (text[start - 1] == '@' || (text[start - 1] == '$' && text[start - 2] == '@'));
        for (var i = start + 1; ; i++)
        {
            if (text[i] == '\\' && !verbatim) i++;
            else if (text[i] == quote && verbatim && text[i + 1] == quote) i++;
            else if (text[i] == quote) return i;
        }
    }
}
