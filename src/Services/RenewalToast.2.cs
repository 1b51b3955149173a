/*
 * Immutable record for one renewal toast, with four positional values plus optional init-only
 * extras; Progress stays null unless set, and Variant defaults to "default".
 */
using System;

namespace TalriRia.Services;

public sealed record RenewalToast(
    string Stage, string Title, string Message, bool Reminder)
{
    public string HeroPath { get; init; }
    public string LogoPath { get; init; }
    public string Attribution { get; init; }
    public double? Progress { get; init; }
    public string ProgressLabel { get; init; }
    public string ProgressStatus { get; init; }
    public bool Debug { get; init; }
    public string Variant { get; init; } = "default";
}
