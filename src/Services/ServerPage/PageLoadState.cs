/*
 * A server page is shown, loading (possibly resumed) or failed with its PageError.
 */
namespace TalriRia.Services.ServerPage;

public abstract record PageLoadState
{
    public sealed record Shown : PageLoadState;

    public sealed record Loading(bool Resumed = false) : PageLoadState;

    public sealed record Failed(PageError Error) : PageLoadState;
}
