using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using TalriRia.Services;
using TalriRia.ViewModels;
using TalriRia.Views;

namespace TalriRia.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void Main_window_opens_on_Home_and_the_tabs_switch_pages()
    {
        var vm = new MainViewModel(new VpnService());
        var window = new MainWindow { DataContext = vm };
        window.Show();

        Assert.True(window.GetVisualDescendants().OfType<HomePage>().Single().IsEffectivelyVisible);
        vm.NavigateToCommand.Execute(MainViewModel.PageSupport);
        Assert.True(window.GetVisualDescendants().OfType<SupportPage>().Single().IsEffectivelyVisible);
        Assert.False(window.GetVisualDescendants().OfType<HomePage>().Single().IsEffectivelyVisible);
    }

    [Fact]
    public async Task Second_start_activates_the_first_and_hands_on_dismiss_uris()
    {
        var pipe = "TalriRia_test_" + Guid.NewGuid().ToString("N");
        // A killed earlier instance leaves its socket file behind.
        var path = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipe);
        System.Diagnostics.Process.Start("python3", new[] { "-c", $"import socket; socket.socket(socket.AF_UNIX).bind('{path}')" })!.WaitForExit();
        using var first = new SingleInstanceService(pipe);
        Assert.True(await first.TryAcquireSingleInstance());
        var activated = new TaskCompletionSource();
        var dismissed = new TaskCompletionSource<string>();
        first.ActivationRequested += (_, _) => activated.TrySetResult();
        first.DismissRequested += (_, e) => dismissed.TrySetResult(e.Uri);

        using var second = new SingleInstanceService(pipe);
        Assert.True(await second.RequestActivation());
        await activated.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(await second.RequestDismiss("dismiss://paid"));
        Assert.Equal("dismiss://paid", await dismissed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
