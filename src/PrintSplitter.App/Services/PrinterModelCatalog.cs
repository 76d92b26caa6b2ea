/*
 * Loads and checks the printer model catalog, matches installed printers against it, and fetches
 * and verifies catalog updates. The built-in table comes from an embedded resource and goes
 * through Parse. An update is downloaded with DownloadAsync. It may be checked against a published
 * Index from ReadIndex. Verify then checks the size, the hash and the ECDSA signature before it
 * parses the signed data. Match maps a printer's driver name or hardware ID to exactly one model
 * and treats two or more hits as no match.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.App.Services;

/// <summary>Print technology of a catalog model; Unknown is the unset value and never a valid row.</summary>
public enum PrinterTechnology { Unknown, Laser, Inkjet, DotMatrix, Thermal }

/// <summary>Printer model matched by driver name or hardware ID.</summary>
internal sealed record PrinterModel(
    string Brand,
    string Model,
    PrinterTechnology Technology,
    string[] DriverAliases,
    string[] HardwareIds,
    OutputFace OutputFace = PrintSplitter.Domain.OutputFace.Unconfirmed)
{
    /// <summary>
    /// Parse also uses this as the uniqueness key, so two rows whose brand and model differ only in
    /// letter case make the whole table invalid.
    /// </summary>
    public string DisplayName => $"{Brand} {Model}";
}

/// <summary>Bundled catalog of printer models; an update replaces the whole file after hash and signature checks.</summary>
internal sealed record PrinterModelCatalog(int Schema, int Version, PrinterModel[] Models)
{
    /// <summary>
    /// Verify enforces this limit, and DownloadAsync caps a download at the same size.
    /// </summary>
    internal const int MaximumBytes = 1024 * 1024;

    /// <summary>
    /// Web defaults match property names case-insensitively in camelCase, and the converter lets
    /// enum values be read by name. Declared before BuiltIn, whose initializer already parses with it.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        { Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Loaded once, when the type is first used, so any exception from LoadBuiltIn comes out as a
    /// type initialization failure.
    /// </summary>
    internal static PrinterModelCatalog BuiltIn { get; } = LoadBuiltIn();
    /// <summary>The key that signs published catalog files: the installed release key.</summary>
    internal static string PublicKeyPem => ApprovedBetaKeys.InstalledReleasePublicKeys["ps-installed-release-20261018-01"];

    private static PrinterModelCatalog LoadBuiltIn()
    {
        // GetManifestResourceStream returns null for an unknown name; the ! only silences the
        // warning, so a missing resource fails at CopyTo.
        using var resource = typeof(PrinterModelCatalog).Assembly.GetManifestResourceStream("PrintSplitter.PrinterModels")!;
        using var stream = new MemoryStream();
        resource.CopyTo(stream);
        return Parse(stream.ToArray());
    }

    /// <summary>Strict validation; any invalid row rejects the whole table.</summary>
    internal static PrinterModelCatalog Parse(byte[] bytes)
    {
        // A JSON null literal gives null, which the pattern below rejects, while malformed JSON
        // throws JsonException instead of InvalidDataException.
        var parsed = JsonSerializer.Deserialize<PrinterModelCatalog>(bytes, Json);
        // A table is rejected if its schema is not 1, its version is not positive, or it has 0 or
        // more than 5000 rows. It is also rejected if any row has invalid text, an undefined or
        // Unknown technology, an undefined output face, or a null alias or ID array. Empty arrays
        // are allowed, but each entry must be valid text. Display names must be unique ignoring
        // case, so "Acme X1" and "ACME x1" together fail.
        if (parsed is not { Schema: 1, Version: > 0, Models: { Length: > 0 and <= 5000 } models }
            || models.Any(row => row is null || !ValidText(row.Brand) || !ValidText(row.Model)
                || row.Technology == PrinterTechnology.Unknown
                || !Enum.IsDefined(row.Technology)
                || !Enum.IsDefined(row.OutputFace)
                || row.DriverAliases is null || row.HardwareIds is null
                || row.DriverAliases.Concat(row.HardwareIds).Any(value => !ValidText(value)))
            || models.Select(row => row.DisplayName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != models.Length)
            throw new InvalidDataException(SR.Get("App.Catalog.InvalidFormat"));
        return parsed;
    }

    /// <summary>
    /// The text must not be blank, must be at most 256 UTF-16 chars, and must hold no control
    /// characters such as tab or newline.
    /// </summary>
    private static bool ValidText(string value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 256
        && !value.Any(char.IsControl);

    /// <summary>Returns only a unique matching printer model; no match or several matches give null.</summary>
    internal PrinterModel? Match(PrinterCapabilityProfile profile)
    {
        // Only the profile's values are trimmed, and catalog entries are compared as stored,
        // ignoring case. Take(2) stops at a second hit because that already means the match is
        // ambiguous.
        PrinterModel[] matches = Models
            .Where(model => model.DriverAliases.Contains(profile.DriverName.Trim(), StringComparer.OrdinalIgnoreCase)
                || profile.DriverHardwareId is { } hardwareId
                && model.HardwareIds.Contains(hardwareId.Trim(), StringComparer.OrdinalIgnoreCase))
            .Take(2).ToArray();
        // For example, if one row matches by driver name and another by hardware ID, there are two
        // matches and the result is null.
        return matches.Length == 1 ? matches[0] : null;
    }

    internal static Index ReadIndex(byte[] bytes)
    {
        var index = JsonSerializer.Deserialize<Index>(bytes, Json);
        // The hash must be 64 hex characters, the length of a SHA-256 digest, with either letter
        // case accepted because Verify compares ignoring case.
        if (index is not { Schema: 1, Version: > 0, Sha256: { Length: 64 } hash } || !hash.All(Uri.IsHexDigit))
            throw new InvalidDataException(SR.Get("App.Catalog.InvalidIndex"));
        return index;
    }

    /// <summary>Version and SHA-256 hash of the published signed table.</summary>
    internal sealed record Index(int Schema, int Version, string Sha256);
    internal sealed record SignedTable(string Data, string Signature);
    /// <summary>ECDSA-P256/SHA-256 signature check of a signed table.</summary>
    internal static PrinterModelCatalog Verify(byte[] bytes, Index? index = null, string? publicKey = null)
    {
        // The size is checked before any JSON or Base64 work.
        if (bytes.Length > MaximumBytes)
            throw new InvalidDataException(SR.Get("App.Catalog.FileTooLarge"));
        SignedTable? table = JsonSerializer.Deserialize<SignedTable>(bytes, Json);
        if (table?.Data is null || table.Signature is null)
            throw new InvalidDataException(SR.Get("App.Catalog.MissingSignature"));
        // Invalid Base64 in either field throws FormatException, not InvalidDataException.
        byte[] data = Convert.FromBase64String(table.Data), signature = Convert.FromBase64String(table.Signature);
        // The index hash covers the whole downloaded file, envelope included, not the decoded
        // data.
        if (index is not null
            && !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), index.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(SR.Get("App.Catalog.IndexMismatch"));
        using var ecdsa = ECDsa.Create();
        // Without an explicit key, a fixed entry of the installed release key table is used.
        ecdsa.ImportFromPem((publicKey ?? ApprovedBetaKeys.InstalledReleasePublicKeys["ps-installed-release-20261018-01"]).AsSpan());
        // The signed message is a fixed prefix ending in a zero byte, followed by the decoded
        // data.
        byte[] message = "printsplitter-printer-models-v1\0"u8.ToArray().Concat(data).ToArray();
        // P1363 format is r then s at 32 bytes each, which makes exactly 64 bytes.
        if (signature.Length != 64 || !ecdsa.VerifyData(message, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new InvalidDataException(SR.Get("App.Catalog.SignatureInvalid"));
        // Rows are parsed only after the signature has passed.
        PrinterModelCatalog catalog = Parse(data);
        // The published index version must equal the version inside the signed data.
        if (index is not null && index.Version != catalog.Version)
            throw new InvalidDataException(SR.Get("App.Catalog.VersionMismatch"));
        return catalog;
    }

    /// <summary>Downloads a catalog file of at most 1 MiB; the caller verifies it before use.</summary>
    internal static async Task<byte[]> DownloadAsync(HttpClient client, string file, CancellationToken cancellationToken)
    {
        var uri = new Uri("https://models.example/printer-models/" + file);
        // Reading only the headers first lets the body be streamed and capped below, instead of
        // buffered whole.
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var download = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var result = new MemoryStream();
        byte[] buffer = new byte[8192];
        for (int read; (read = await download.ReadAsync(buffer, cancellationToken)) > 0;)
        {
            // The size is checked before each write, so a file of exactly 1048576 bytes passes and
            // one more byte throws.
            if (result.Length + read > MaximumBytes) throw new InvalidDataException(SR.Get("App.Catalog.FileTooLarge"));
            result.Write(buffer, 0, read);
        }
        return result.ToArray();
    }
}
