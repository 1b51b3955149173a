using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using System;
using System.Collections.Generic;

namespace TalriRia.Converters;

/// <summary>
/// MultiValue-конвертер: [bool включено, ThemeVariant] → картинка сцены виджета
/// (те же jalraria_*.png, что в онбординге). Если второе значение не ThemeVariant,
/// берётся тема приложения. Картинки грузятся один раз; нет файла — null.
/// </summary>
public class WidgetSceneConverter : IMultiValueConverter
{
    public static readonly WidgetSceneConverter Instance = new();

    private static readonly Dictionary<string, Bitmap?> Cache = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
    {
        var on = values is { Count: > 0 } && values[0] is true;
        var theme = values is { Count: > 1 } && values[1] is ThemeVariant variant
            ? variant
            : Application.Current?.ActualThemeVariant;
        var dark = theme == ThemeVariant.Dark;
        var name = on
            ? (dark ? "jalraria_on_dark.png" : "jalraria_on.png")
            : (dark ? "jalraria_off_dark.png" : "jalraria_off_light.png");
        return Load(name);
    }

    private static Bitmap? Load(string name)
    {
        if (Cache.TryGetValue(name, out var cached)) return cached;
        Bitmap? bitmap = null;
        try { using var s = AssetLoader.Open(new Uri("avares://TalriRia/Assets/" + name)); bitmap = new Bitmap(s); }
        catch (Exception) { }
        Cache[name] = bitmap;
        return bitmap;
    }
}
