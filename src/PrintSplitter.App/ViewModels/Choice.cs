/*
 * Pairs a display label with a value so lists of options show the label.
 */
namespace PrintSplitter.App.ViewModels;

/// <summary>
/// Pure presentation record that pairs a display label with its underlying value.
/// </summary>
public sealed record Choice<T>(string Label, T Value)
{
    public override string ToString() => Label;
}
