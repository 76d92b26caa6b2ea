/*
 * Declares immutable value records for archived source files, document analysis results, render
 * requests and rendered outputs, each archived or rendered file carrying a SHA-256 string and
 * length.
 */
using System.Security.Cryptography;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Application;

public sealed record ArchivedSource(string OriginalPath, string ArchivePath, string FileName, DocumentFormat Format, string Sha256, long Length);
public sealed record DocumentAnalysis(DocumentFormat Format, int PageCount, bool IsProtected);
/// <summary>
/// Dpi is 300 when the caller omits it.
/// </summary>
public sealed record RenderRequest(PrintSource Source, PrintChildJob ChildJob, string OutputDirectory, int Dpi = 300);
public sealed record RenderedDocument(string Path, string Sha256, int PageCount, long Length);
