/*
 * Builds a PrintTicket from validated domain settings and a copy count, and checks tickets that
 * come back as XML or from driver validation against a freshly built expected ticket. Create is
 * the only mapping from settings to ticket fields, and ReadAudited calls it again, so every
 * comparison uses that same mapping. ParseAudited screens the XML with a restricted XmlReader
 * before the PrintTicket constructor reads it. ToXml lets a driver-returned ticket go through the
 * same audit. Any unmappable setting or any mismatch throws.
 */
using System.IO;
using System.Printing;
using PrintSplitter.Domain;

namespace PrintSplitter.WindowsPrinting;

public static class PrintTicketFactory
{
    /// <summary>
    /// Limit in characters, 1024 * 1024 = 1,048,576. It is used both for the string length check
    /// and for the XmlReader's document limit.
    /// </summary>
    private const int MaxTicketXmlLength = 1024 * 1024;

    /// <summary>
    /// A setting that cannot be mapped throws instead of falling back to a default. This means the
    /// expected ticket always carries every setting that was given.
    /// </summary>
    public static PrintTicket Create(PrintSettings settings, int copies)
    {
        settings.Validate();
        if (copies <= 0)
            throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("WinPrint.Ticket.CopiesPositive"));
        // Duplex modes other than the two two-sided ones become OneSided, and any colour mode
        // except Color becomes Monochrome.
        var ticket = new PrintTicket
        {
            CopyCount = copies,
            Collation = settings.Collate ? Collation.Collated : Collation.Uncollated,
            Duplexing = settings.Duplex switch { DuplexMode.TwoSidedLongEdge => Duplexing.TwoSidedLongEdge, DuplexMode.TwoSidedShortEdge => Duplexing.TwoSidedShortEdge, _ => Duplexing.OneSided },
            OutputColor = settings.Color == Domain.PrintColorMode.Color ? OutputColor.Color : OutputColor.Monochrome,
            PageOrientation = settings.Orientation == Domain.PageOrientation.Landscape ? System.Printing.PageOrientation.Landscape : System.Printing.PageOrientation.Portrait,
            PageMediaSize = new PageMediaSize(ParsePaper(settings.PaperSize)),
        };
        if (!string.IsNullOrWhiteSpace(settings.PaperSource))
        {
            // "Auto" in any letter case becomes the member AutoSelect. Any other text must name an
            // InputBin member.
            var source = settings.PaperSource.Equals("Auto", StringComparison.OrdinalIgnoreCase)
                ? "AutoSelect" : settings.PaperSource;
            // IsDefined rejects numeric text such as "99", which TryParse accepts even though no
            // member has that value. Unknown is refused as well.
            if (!Enum.TryParse(source, ignoreCase: true, out InputBin bin)
                || !Enum.IsDefined(bin) || bin == InputBin.Unknown)
                throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("WinPrint.Ticket.PaperSourceUnmapped"));
            ticket.InputBin = bin;
        }
        // Follows the same rules as paper source: a blank value leaves PageMediaType unset, and
        // ReadAudited then skips it.
        if (!string.IsNullOrWhiteSpace(settings.MediaType))
        {
            if (!Enum.TryParse(settings.MediaType, ignoreCase: true, out PageMediaType mediaType) ||
                !Enum.IsDefined(mediaType) || mediaType == PageMediaType.Unknown)
                throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("WinPrint.Ticket.MediaTypeUnmapped"));
            ticket.PageMediaType = mediaType;
        }
        // The typed Stapling is the finishing evidence; no driver XML is
        // synthesized or patched, and there is no silent Punch mapping.
        if (settings.Finishing == FinishingMode.Staple)
            ticket.Stapling = Stapling.StapleTopLeft;
        else if (settings.Finishing == FinishingMode.None)
            ticket.Stapling = Stapling.None;
        else
            throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("WinPrint.Ticket.FinishingUnverified"));
        return ticket;
    }

    public static string ToXml(PrintTicket ticket)
    {
        using var stream = ticket.GetXmlStream();
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Rejects oversized strings first. It then reads the whole document once with DTDs prohibited
    /// and no resolver, so malformed XML or any DTD throws XmlException before PrintTicket parses
    /// it.
    /// </summary>
    public static PrintTicket ParseAudited(string xml)
    {
        // Bounded, DTD/XXE-prohibited parse of attacker-reachable XML
        // before the platform parser sees the bytes.
        if (xml.Length > MaxTicketXmlLength)
            throw new InvalidDataException(PrintSplitter.Domain.Localization.SR.Get("WinPrint.Ticket.XmlTooLarge"));
        using (var raw = new StringReader(xml))
        using (var guard = System.Xml.XmlReader.Create(raw, new System.Xml.XmlReaderSettings
        {
            DtdProcessing = System.Xml.DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaxTicketXmlLength,
        }))
        {
            // Draining every node is what performs the check, and the nodes themselves are
            // discarded.
            while (guard.Read()) { }
        }

        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml));
        return new PrintTicket(stream);
    }

    /// <summary>
    /// Returns true only for a known, empty capability list whose default is absent or None. A null
    /// list gives false, and so does an empty list with default StapleTopLeft.
    /// </summary>
    public static bool CanOmitNoStapling(
        System.Collections.Generic.IEnumerable<Stapling>? capabilities,
        Stapling? defaultStapling)
    {
        return capabilities is not null
            && !capabilities.Any()
            && (defaultStapling is null or Stapling.None);
    }

    /// <summary>
    /// Returns the parsed ticket only when it matches the ticket Create rebuilds from the same
    /// settings.
    /// </summary>
    public static PrintTicket ReadAudited(
        string xml,
        PrintSettings settings,
        int copies,
        bool allowUnspecifiedNoStapling = false)
    {
        var restored = ParseAudited(xml);
        var expected = Create(settings, copies);
        // A missing Stapling is accepted only when the caller opts in and finishing is None.
        // InputBin and PageMediaType are compared only when the settings set them.
        var sameDriverFields = restored.CopyCount == expected.CopyCount
            && restored.Collation == expected.Collation
            && restored.Duplexing == expected.Duplexing
            && restored.OutputColor == expected.OutputColor
            && restored.PageOrientation == expected.PageOrientation
            && restored.PageMediaSize?.PageMediaSizeName
                == expected.PageMediaSize?.PageMediaSizeName
            && (restored.Stapling == expected.Stapling
                || (allowUnspecifiedNoStapling
                    && settings.Finishing == FinishingMode.None
                    && restored.Stapling is null))
            && (expected.InputBin is null || restored.InputBin == expected.InputBin)
            && (expected.PageMediaType is null
                || restored.PageMediaType == expected.PageMediaType);
        if (!sameDriverFields)
            throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("WinPrint.Ticket.FrozenMismatch"));
        return restored;
    }

    public static void ValidateDriverResult(
        PrintTicket validated,
        ConflictStatus status,
        PrintSettings settings,
        int copies,
        bool allowUnspecifiedNoStapling = false)
    {
        // Only NoConflict and ConflictResolved pass. A resolved conflict still fails in
        // ReadAudited if it changed any audited field.
        if (status is not ConflictStatus.NoConflict
            and not ConflictStatus.ConflictResolved)
            throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("WinPrint.Ticket.DriverValidationUnknown"));
        ReadAudited(ToXml(validated), settings, copies, allowUnspecifiedNoStapling);
    }

    /// <summary>
    /// Trims and upper-cases the name, so " a4 " maps to ISOA4.
    /// </summary>
    private static PageMediaSizeName ParsePaper(string value) => value.Trim().ToUpperInvariant() switch
    {
        "A3" => PageMediaSizeName.ISOA3, "A4" => PageMediaSizeName.ISOA4,
        "A5" => PageMediaSizeName.ISOA5, "LETTER" => PageMediaSizeName.NorthAmericaLetter,
        "LEGAL" => PageMediaSizeName.NorthAmericaLegal,
        _ => throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Format("WinPrint.Ticket.UnsupportedPaperSize", value)),
    };
}
