/*
 * Lets the views take their texts from the string table: {loc:Tr Some.Key} gives SR.Get of the key
 * in the language chosen at start-up, or the key itself when the table lacks it.
 */
using System.Windows.Markup;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.App.Localization;

[MarkupExtensionReturnType(typeof(string))]
public sealed class TrExtension(string key) : MarkupExtension
{
    [ConstructorArgument("key")]
    public string Key { get; } = key;

    public override object ProvideValue(IServiceProvider serviceProvider) => SR.Get(Key);
}
