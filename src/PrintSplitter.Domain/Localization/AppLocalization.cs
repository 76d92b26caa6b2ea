/*
 * Holds the process-wide UI language as a preference string (auto, zh-CN or en-US) plus the
 * culture it resolves to, both guarded by one lock. ApplyLanguage normalizes the preference,
 * resolves it against the system culture, stores both, sets the thread UI cultures, and raises
 * LanguageChanged only on a real change. SR looks up strings in the embedded resource table using
 * the stored culture and falls back to the key.
 */
using System.Globalization;

namespace PrintSplitter.Domain.Localization;

public sealed record LanguageOption(string Code, string DisplayName)
{
    /// <summary>
    /// Makes the option's string form its label rather than the record's default member listing.
    /// </summary>
    public override string ToString() => DisplayName;
}

public static class AppLocalization
{
    public const string AutoLanguageCode = "auto";
    public const string ChineseSimplifiedCode = "zh-CN";
    public const string EnglishUsCode = "en-US";

    private static readonly object SyncRoot = new();
    private static readonly CultureInfo ChineseCulture = CultureInfo.GetCultureInfo(ChineseSimplifiedCode);
    private static readonly CultureInfo EnglishCulture = CultureInfo.GetCultureInfo(EnglishUsCode);
    private static string _currentPreference = AutoLanguageCode;
    /// <summary>
    /// Starts as Chinese even though the preference is auto; the system culture is consulted only
    /// once an Initialize or Apply call runs.
    /// </summary>
    private static CultureInfo _currentCulture = ChineseCulture;

    public static event EventHandler? LanguageChanged;

    public static string CurrentPreference
    {
        get
        {
            lock (SyncRoot)
            {
                return _currentPreference;
            }
        }
    }

    public static CultureInfo CurrentCulture
    {
        get
        {
            lock (SyncRoot)
            {
                return _currentCulture;
            }
        }
    }

    /// <summary>
    /// Checks the two-letter code, so any English culture counts, not only en-US.
    /// </summary>
    public static bool IsEnglish =>
        string.Equals(CurrentCulture.TwoLetterISOLanguageName, "en", StringComparison.OrdinalIgnoreCase);

    internal static System.Resources.ResourceManager ResourceManager { get; } =
        new("PrintSplitter.Domain.Localization.Strings", typeof(AppLocalization).Assembly);

    /// <summary>
    /// Maps any input to one of the three codes: null, blank or unrecognized input gives auto, and
    /// trimmed input starting with en or zh in any case gives en-US or zh-CN. For example, " EN-gb
    /// " becomes en-US and "fr" becomes auto.
    /// </summary>
    public static string NormalizePreference(string? preference)
    {
        if (string.IsNullOrWhiteSpace(preference))
        {
            return AutoLanguageCode;
        }

        var normalized = preference.Trim();
        if (string.Equals(normalized, AutoLanguageCode, StringComparison.OrdinalIgnoreCase))
        {
            return AutoLanguageCode;
        }

        if (normalized.StartsWith("en", StringComparison.OrdinalIgnoreCase))
        {
            return EnglishUsCode;
        }

        if (normalized.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            return ChineseSimplifiedCode;
        }

        return AutoLanguageCode;
    }

    /// <summary>
    /// Explicit choices win. For auto, the given culture (or the installed UI culture) yields
    /// English when its name starts with en or its two-letter code is en; every other language
    /// falls back to Chinese.
    /// </summary>
    public static CultureInfo ResolveCulture(string? preference, CultureInfo? systemCulture = null)
    {
        var normalized = NormalizePreference(preference);
        if (string.Equals(normalized, EnglishUsCode, StringComparison.OrdinalIgnoreCase))
        {
            return EnglishCulture;
        }

        if (string.Equals(normalized, ChineseSimplifiedCode, StringComparison.OrdinalIgnoreCase))
        {
            return ChineseCulture;
        }

        var system = systemCulture ?? CultureInfo.InstalledUICulture;
        if (system.Name.StartsWith("en", StringComparison.OrdinalIgnoreCase)
            || 
            string.Equals(system.TwoLetterISOLanguageName, "en", StringComparison.OrdinalIgnoreCase))
        {
            return EnglishCulture;
        }

        return ChineseCulture;
    }

    public static IReadOnlyList<LanguageOption> GetSupportedLanguageOptions()
    {
        return
        [
            new LanguageOption(AutoLanguageCode, SR.Get("Settings.LanguageOption.Auto")),
            new LanguageOption(ChineseSimplifiedCode, "简体中文"),
            new LanguageOption(EnglishUsCode, "English")
        ];
    }

    /// <summary>
    /// Ignores any saved preference and resolves auto from the system.
    /// </summary>
    public static CultureInfo InitializeFromSystem(CultureInfo? systemCulture = null)
        => ApplyLanguage(AutoLanguageCode, systemCulture);

    /// <summary>
    /// The store returns auto on any load problem, so this still applies a valid preference.
    /// </summary>
    public static CultureInfo InitializeFromDirectory(string directory, CultureInfo? systemCulture = null)
        => ApplyLanguage(LanguagePreferenceStore.Load(directory), systemCulture);

    public static CultureInfo ApplyLanguage(string? preference, CultureInfo? systemCulture = null)
    {
        var normalized = NormalizePreference(preference);
        var resolved = ResolveCulture(normalized, systemCulture);
        bool changed;

        // Compare and store happen under one lock so a concurrent call cannot slip in between
        // reading the old values and writing the new ones.
        lock (SyncRoot)
        {
            changed = !string.Equals(_currentPreference, normalized, StringComparison.Ordinal)
                      || !string.Equals(_currentCulture.Name, resolved.Name, StringComparison.OrdinalIgnoreCase);
            _currentPreference = normalized;
            _currentCulture = resolved;
        }

        // Set on every call, even with no change, so the calling thread always ends on the
        // resolved culture.
        CultureInfo.DefaultThreadCurrentUICulture = resolved;
        Thread.CurrentThread.CurrentUICulture = resolved;

        // Raised after the lock is released, so handlers see the new values.
        if (changed)
        {
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }

        return resolved;
    }

    /// <summary>
    /// Unlike ApplyLanguage, always raises LanguageChanged.
    /// </summary>
    public static void ResetToDefaultForTests()
    {
        lock (SyncRoot)
        {
            _currentPreference = AutoLanguageCode;
            _currentCulture = ChineseCulture;
        }

        CultureInfo.DefaultThreadCurrentUICulture = ChineseCulture;
        Thread.CurrentThread.CurrentUICulture = ChineseCulture;
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }
}

public static class SR
{
    public static string Get(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // Uses the stored culture, not the thread's UI culture; a missing entry returns the key
        // itself.
        return AppLocalization.ResourceManager.GetString(key, AppLocalization.CurrentCulture) ?? key;
    }

    public static string GetForCulture(string key, CultureInfo culture)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(culture);
        return AppLocalization.ResourceManager.GetString(key, culture) ?? key;
    }

    /// <summary>
    /// With no arguments the pattern is returned untouched, so literal braces in it are never
    /// parsed as placeholders.
    /// </summary>
    public static string Format(string key, params object[] args)
    {
        var pattern = Get(key);
        return args.Length == 0
            ? pattern
            : string.Format(AppLocalization.CurrentCulture, pattern, args);
    }
}
