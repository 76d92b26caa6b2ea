/*
 * Plain data helpers behind OfficeInstallationIdentity: an installation manifest parsed into
 * dictionaries, arrays, strings, longs and booleans; the canonical bytes of such a value (keys in
 * ordinal order, no whitespace) and their SHA-256; and the facts read from one engine executable.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text.Json;
using PrintSplitter.Rendering;

namespace PrintSplitterDevelopment;

internal static class OfficeIdentityData
{
    internal static void CheckPlain(string path) => OfficeWorkerRuntimeAdmission.Plain(path);

    internal static string Hash(byte[] data) => OfficeWorkerRuntimeAdmission.Hash(data);

    /// <summary>Objects become ordinal dictionaries, arrays object[], and numbers must be integers.</summary>
    internal static object? Parse(byte[] data)
    {
        using var document = JsonDocument.Parse(data, new JsonDocumentOptions { MaxDepth = 16 });
        return Value(document.RootElement);
        static object? Value(JsonElement element) => element.ValueKind switch
        {
            JsonValueKind.Object => element.EnumerateObject().ToDictionary(p => p.Name, p => Value(p.Value), StringComparer.Ordinal),
            JsonValueKind.Array => element.EnumerateArray().Select(Value).ToArray(),
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.TryGetInt64(out var number) ? number : throw new InvalidDataException("OFFICE_INSTALLATION_IDENTITY_INVALID"),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null
        };
    }

    internal static byte[] Canonical(object? value)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream)) Write(writer, value);
        return stream.ToArray();
        static void Write(Utf8JsonWriter writer, object? value)
        {
            switch (value)
            {
                case null: writer.WriteNullValue(); break;
                case string text: writer.WriteStringValue(text); break;
                case bool flag: writer.WriteBooleanValue(flag); break;
                case long number: writer.WriteNumberValue(number); break;
                case IDictionary map:
                    writer.WriteStartObject();
                    foreach (var key in map.Keys.Cast<string>().Order(StringComparer.Ordinal)) { writer.WritePropertyName(key); Write(writer, map[key]); }
                    writer.WriteEndObject(); break;
                case IEnumerable items:
                    writer.WriteStartArray();
                    foreach (var item in items) Write(writer, item);
                    writer.WriteEndArray(); break;
                default: throw new InvalidDataException("OFFICE_INSTALLATION_IDENTITY_INVALID");
            }
        }
    }

    /// <summary>Name, path, size, hash, versions, company and PE machine of one executable.</summary>
    internal static IDictionary ReadEngine(string path)
    {
        CheckPlain(path);
        var info = FileVersionInfo.GetVersionInfo(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var sha = Convert.ToHexString(SHA256.HashData(stream));
        stream.Position = 0;
        using var pe = new PEReader(stream, PEStreamOptions.LeaveOpen);
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["Name"] = Path.GetFileName(path), ["Path"] = path, ["Bytes"] = stream.Length, ["Sha256"] = sha,
            ["FileVersion"] = info.FileVersion, ["ProductVersion"] = info.ProductVersion, ["CompanyName"] = info.CompanyName,
            ["PeMachine"] = (long)(ushort)pe.PEHeaders.CoffHeader.Machine
        };
    }
}
