/*
 * Describes a print job's settings, turns them into a case- and whitespace-insensitive text key,
 * and checks them against a printer snapshot. A PrintSettings record is passed to
 * PrinterCapabilityProfile.Check, which validates it, runs every rule, and returns a
 * CapabilityCheck holding all reasons that failed. No state is shared between calls, so each check
 * depends only on the two records. RequiresWholeDocument is true for Staple or Booklet, or for any
 * other finishing when Collate is set.
 */
namespace PrintSplitter.Domain;

using System.Globalization;

using PrintSplitter.Domain.Localization;

/// <summary>
/// Нормализованный набор настроек печати. Значения не являются сырым PrintTicket XML.
/// </summary>
public sealed record PrintSettings(
    string PaperSize,
    PageOrientation Orientation,
    DuplexMode Duplex,
    PrintColorMode Color,
    string? PaperSource = null,
    string? MediaType = null,
    FinishingMode Finishing = FinishingMode.None,
    bool Collate = true)
{
    /// <summary>
    /// Типовой рабочий набор для MVP: A4, portrait, монохромная односторонняя печать.
    /// </summary>
    public static PrintSettings DefaultA4 { get; } = new(
        PaperSize: "A4",
        Orientation: PageOrientation.Portrait,
        Duplex: DuplexMode.OneSided,
        Color: PrintColorMode.Monochrome);

    /// <summary>
    /// Стабильный сигнатурный ключ набора. Два равных набора всегда дают одинаковый ключ.
    /// </summary>
    public string CapabilitySignature => string.Join(
        '|',
        Normalize(PaperSize),
        Orientation.ToString(),
        Duplex.ToString(),
        Color.ToString(),
        Normalize(PaperSource),
        Normalize(MediaType),
        Finishing.ToString(),
        Collate.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Минимальная обязательная проверка значений на уровне домена.
    /// Полная проверка против драйвера выполняется позже для конкретного принтера.
    /// </summary>
    public void Validate()
    {
        // Whitespace-only counts as missing, so "  " throws just like null or empty.
        if (string.IsNullOrWhiteSpace(PaperSize))
        {
            throw new DomainValidationException(SR.Get("Domain.Settings.PaperSizeRequired"));
        }
    }

    /// <summary>
    /// True, если параметр печати требует строго последовательного исходного прогона.
    /// </summary>
    public bool RequiresWholeDocument =>
        Finishing is FinishingMode.Staple or FinishingMode.Booklet
        || (Finishing != FinishingMode.None && Collate);

    /// <summary>
    /// Blank or null becomes "-", otherwise the value is trimmed and upper-cased, so " a4" and "A4"
    /// give the same signature even though the records differ.
    /// </summary>
    private static string Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "-" : value.Trim().ToUpperInvariant();
}

/// <summary>
/// Диапазон возможностей выбранного принтера после появления этих значений
/// в PrintCapabilities. Каждый вызов Check(settings) детерминирован и не обращается к драйверу.
/// </summary>
public sealed record PrinterCapabilityProfile(
    string PrinterId,
    string DisplayName,
    string DriverName,
    string PortName,
    string CapabilityHash,
    bool IsVirtual,
    bool IsOnline,
    IReadOnlySet<string> PaperSizes,
    IReadOnlySet<PageOrientation> Orientations,
    IReadOnlySet<DuplexMode> DuplexModes,
    bool SupportsColor,
    bool SupportsCollation,
    IReadOnlySet<string> PaperSources,
    IReadOnlySet<string> MediaTypes,
    IReadOnlySet<FinishingMode> FinishingModes,
    string? DriverVersion = null,
    string? DefaultTicketHash = null)
{
    public string? DriverHardwareId { get; init; }

    public string? PhysicalEndpoint { get; init; }

    /// <summary>
    /// Проверяет совместимость конкретного набора настроек с текущим снимком принтера.
    /// </summary>
    public CapabilityCheck Check(PrintSettings settings)
    {
        // Runs first, so a blank paper size throws DomainValidationException instead of becoming a
        // reason, and no rule below runs.
        settings.Validate();

        // Reasons build up instead of stopping at the first failure, so the caller sees every
        // mismatch in the order of the checks below.
        var reasons = new List<string>();

        // A virtual printer fails even when it supports every requested value.
        if (IsVirtual)
        {
            reasons.Add(SR.Get("Domain.Settings.VirtualPrinterNotAllowed"));
        }

        if (!IsOnline)
        {
            reasons.Add(SR.Get("Domain.Settings.PrinterUnavailable"));
        }

        if (!ContainsIgnoreCase(PaperSizes, settings.PaperSize))
        {
            reasons.Add(SR.Format("Domain.Settings.UnsupportedPaperSize", settings.PaperSize));
        }

        if (!Orientations.Contains(settings.Orientation))
        {
            reasons.Add(SR.Format("Domain.Settings.UnsupportedOrientation", settings.Orientation));
        }

        if (!DuplexModes.Contains(settings.Duplex))
        {
            reasons.Add(SR.Format("Domain.Settings.UnsupportedDuplex", settings.Duplex));
        }

        // Monochrome always passes; only a colour request needs SupportsColor.
        if (settings.Color == PrintColorMode.Color && !SupportsColor)
        {
            reasons.Add(SR.Get("Domain.Settings.UnsupportedColor"));
        }

        // Collate defaults to true, so a printer without collation rejects DefaultA4 unless
        // Collate is set to false.
        if (settings.Collate && !SupportsCollation)
        {
            reasons.Add(SR.Get("Domain.Settings.UnsupportedCollate"));
        }

        // A blank tray or media type means no preference and skips the check; paper size needs no
        // such guard because Validate ensures it is not blank.
        if (!string.IsNullOrWhiteSpace(settings.PaperSource)
            && !ContainsIgnoreCase(PaperSources, settings.PaperSource))
        {
            reasons.Add(SR.Format("Domain.Settings.UnsupportedPaperSource", settings.PaperSource));
        }

        if (!string.IsNullOrWhiteSpace(settings.MediaType)
            && !ContainsIgnoreCase(MediaTypes, settings.MediaType))
        {
            reasons.Add(SR.Format("Domain.Settings.UnsupportedMediaType", settings.MediaType));
        }

        // FinishingMode.None must itself be in FinishingModes, or even settings with no finishing
        // fail here.
        if (!FinishingModes.Contains(settings.Finishing))
        {
            reasons.Add(SR.Format("Domain.Settings.UnsupportedFinishing", settings.Finishing));
        }

        // Ok is true only when the reason list is empty.
        return new CapabilityCheck(reasons.Count == 0, reasons);
    }

    /// <summary>
    /// A linear ordinal ignore-case scan that does not rely on the set's own comparer, so "a4"
    /// matches "A4"; the enum sets above use plain Contains.
    /// </summary>
    private static bool ContainsIgnoreCase(IEnumerable<string> values, string expected) =>
        values.Any(value => string.Equals(value, expected, StringComparison.OrdinalIgnoreCase));
}
