using Avalonia.Controls.Documents;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using TalriRia.Services.Email;

namespace TalriRia.Converters;

/// <summary>
/// The e-mail sheet's text parts as TextBlock inlines: a strong part (the address) is bold.
/// </summary>
public class EmailTextPartsConverter : IValueConverter
{
    public static EmailTextPartsConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var inlines = new InlineCollection();
        if (value is IEnumerable<EmailTextPart> parts)
            foreach (var part in parts)
                inlines.Add(part.Strong ? new Run(part.Text) { FontWeight = FontWeight.SemiBold } : new Run(part.Text));
        return inlines;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
