/*
 * Inclusive page span; Count is End minus Start plus one, overflow-checked.
 */
namespace PrintSplitter.Domain;
public sealed record PageRange(int Start, int End) { public int Count => checked(End - Start + 1); }
