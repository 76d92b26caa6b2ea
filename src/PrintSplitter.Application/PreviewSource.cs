/*
 * Holds one previewed document's path, copy count, analysis, print settings, grouping and content
 * hash as an immutable record.
 */
using System.Text.Json;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
namespace PrintSplitter.Application;

public sealed record PreviewSource(Guid Id,string Path,string FileName,int Copies,DocumentAnalysis Analysis,PrintSettings Settings,bool ForceWholeDocument,string Sha256,PrintGrouping? Grouping=null);
