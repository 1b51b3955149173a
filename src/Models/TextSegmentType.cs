namespace TalriRia.Models;

/// <summary>
/// Тип сегмента текста
/// </summary>
public enum TextSegmentType
{
    /// <summary>Обычный текст</summary>
    Text,
    /// <summary>Ссылка (http://, https://)</summary>
    Link,
    /// <summary>Email (mailto:)</summary>
    Email,
    /// <summary>Телефон (tel:)</summary>
    Phone
}
