/*
 * Four results a manual update check can report.
 */
namespace TalriRia.Services.Update;

public enum ManualCheckOutcome
{
    Available,

    Latest,

    Failed,

    Busy
}
