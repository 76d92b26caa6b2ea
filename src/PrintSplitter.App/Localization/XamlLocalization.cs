/*
 * Lets the views take their texts from the string table: {loc:Tr Some.Key} binds to SR.Get of the
 * key, or the key itself when the table lacks it, and AppLocalization.LanguageChanged makes every
 * such text read the table again, so a language chosen in the settings shows at once.
 */
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Markup;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.App.Localization;

[MarkupExtensionReturnType(typeof(object))]
public sealed class TrExtension(string key) : MarkupExtension
{
    [ConstructorArgument("key")]
    public string Key { get; } = key;

    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding("[" + Key + "]") { Source = Texts.Instance, Mode = BindingMode.OneWay }.ProvideValue(serviceProvider);

    /// <summary>The table as an indexer that announces a language switch to its bindings.</summary>
    private sealed class Texts : INotifyPropertyChanged
    {
        public static readonly Texts Instance = new();

        private Texts() => AppLocalization.LanguageChanged += (_, _) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Binding.IndexerName));

        public event PropertyChangedEventHandler? PropertyChanged;

        public string this[string key] => SR.Get(key);
    }
}
