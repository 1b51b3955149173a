using System;
using System.Collections.Generic;
using System.Linq;

namespace TalriRia.Models;

/// <summary>
/// Распарсенное содержимое поля "Text" из FAQ
/// </summary>
public class RichTextContent
{
    /// <summary>
    /// Сырой текст
    /// </summary>
    public string RawText { get; set; } = string.Empty;

    /// <summary>
    /// Список сегментов (текст + интерактивные элементы)
    /// </summary>
    public List<TextSegment> Segments { get; set; } = new();

    /// <summary>
    /// Есть ли интерактивные элементы (ссылки, телефоны, email)
    /// </summary>
    public bool HasInteractiveElements => Segments.Any(s => s.IsInteractive);

    /// <summary>
    /// Количество ссылок
    /// </summary>
    public int LinksCount => Segments.Count(s => s.Type == TextSegmentType.Link);

    /// <summary>
    /// Количество email-ссылок
    /// </summary>
    public int EmailsCount => Segments.Count(s => s.Type == TextSegmentType.Email);

    /// <summary>
    /// Количество телефонов
    /// </summary>
    public int PhonesCount => Segments.Count(s => s.Type == TextSegmentType.Phone);

    /// <summary>
    /// Дата парсинга
    /// </summary>
    public DateTime ParsedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Получить все интерактивные элементы
    /// </summary>
    public IEnumerable<TextSegment> GetInteractiveSegments() => Segments.Where(s => s.IsInteractive);

    /// <summary>
    /// Получить все ссылки
    /// </summary>
    public IEnumerable<TextSegment> GetLinks() => Segments.Where(s => s.Type == TextSegmentType.Link);

    /// <summary>
    /// Получить все email-ссылки
    /// </summary>
    public IEnumerable<TextSegment> GetEmails() => Segments.Where(s => s.Type == TextSegmentType.Email);

    /// <summary>
    /// Получить все телефоны
    /// </summary>
    public IEnumerable<TextSegment> GetPhones() => Segments.Where(s => s.Type == TextSegmentType.Phone);

    /// <summary>
    /// Собрать текст из всех сегментов
    /// </summary>
    public string ReconstructText()
    {
        return string.Concat(Segments.Select(s => s.Text));
    }

    /// <summary>
    /// Строковое представление для логирования
    /// </summary>
    public override string ToString()
    {
        return $"RichTextContent({RawText.Length} chars, {Segments.Count} segments, {LinksCount}L/{EmailsCount}E/{PhonesCount}P)";
    }
}
