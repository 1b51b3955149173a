/*
 * Outcome of a page command: a success flag and an optional reason.
 */
namespace TalriRia.Services.ServerPage;

public sealed record PageCommandResult(bool Ok, string Reason = "");
