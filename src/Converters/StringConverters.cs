using Avalonia.Data.Converters;

namespace TalriRia.Converters;

/// <summary>
/// Строковые конвертеры для разметки, подключающей TalriRia.Converters
/// (conv:StringConverters.IsNotNullOrEmpty) — те же, что Avalonia.Data.Converters.StringConverters.
/// </summary>
public static class StringConverters
{
    public static readonly IValueConverter IsNotNullOrEmpty = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty;
}
