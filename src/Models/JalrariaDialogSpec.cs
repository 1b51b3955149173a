using System;

namespace TalriRia.Models;

/// <summary>
/// Тип модального диалога: message с OK (все типы JALRARIA)
/// </summary>
public sealed class JalrariaDialogSpec
{
    public string Title { get; init; } = "";
    public string Message { get; init; }
    public JalrariaPriority Priority { get; init; }

    public Action ShowAction { get; init; }

    public bool SameAs(JalrariaDialogSpec other)
    {
        return Title == other.Title && Message == other.Message;
    }
}
