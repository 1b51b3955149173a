using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TalriRia.Tests.TestApp))]
// The program keeps settings and caches in static state and files; tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// One Avalonia session for all tests: work a test leaves running (timers, delays) must not meet a torn-down one.
[assembly: Avalonia.Headless.AvaloniaTestIsolation(Avalonia.Headless.AvaloniaTestIsolationLevel.PerAssembly)]

namespace TalriRia.Tests;

/// <summary>The program's own App on Avalonia's headless platform, for the view tests.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
