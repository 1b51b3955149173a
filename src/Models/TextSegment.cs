namespace TalriRia.Models;

/// <summary>
/// Сегмент текста с информацией о ссылках/действиях
/// </summary>
public class TextSegment
{
    /// <summary>
    /// Текст сегмента (как он отображается)
    /// </summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Тип сегмента
    /// </summary>
    public TextSegmentType Type { get; set; }

    /// <summary>
    /// URL для открытия (для Link, Email, Phone)
    /// </summary>
    public string? Url { get; set; }

    /// <summary>
    /// Позиция начала в сыром тексте
    /// </summary>
    public int StartIndex { get; set; }

    /// <summary>
    /// Позиция конца в сыром тексте
    /// </summary>
    public int EndIndex { get; set; }

    /// <summary>
    /// Жирный текст
    /// </summary>
    public bool IsBold { get; set; }

    /// <summary>
    /// Создать сегмент
    /// </summary>
    public TextSegment(TextSegmentType type, string text, string? url = null, int startIndex = 0, int endIndex = 0)
    {
        Type = type;
        Text = text;
        Url = url;
        StartIndex = startIndex;
        EndIndex = endIndex;
    }

    /// <summary>
    /// Это интерактивный элемент?
    /// </summary>
    public bool IsInteractive => Type != TextSegmentType.Plain;

    /// <summary>
    /// Получить URL для действия
    /// </summary>
    public string? GetActionUrl()
    {
        return Type switch
        {
            TextSegmentType.Email => "mailto:" + Url,
            TextSegmentType.Phone => "tel:" + Url,
            TextSegmentType.Link => Url,
            _ => null
        };
    }

    public override string ToString()
    {
        return $"[{Type}] {Text}";
    }
}
