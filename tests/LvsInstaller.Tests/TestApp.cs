using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using LvsInstaller;
using LvsInstaller.Tests;
using LvsInstaller.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
// The tests share the options file, Locs.Culture and INSTALLER_BASE_URL, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LvsInstaller.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Opens the main window as App makes it and returns its view.</summary>
    public static MainView Open(MainView.Settings settings, params string[] args)
    {
        var window = new MainWindow(args, settings);
        window.Show();
        return window.FindControl<MainView>("MainContentView")!;
    }

    public static T Get<T>(this MainView view, string name) where T : Control => view.FindControl<T>(name)!;

    /// <summary>Lets the dispatcher run until the condition holds, or fails after five seconds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(25);
        Assert.True(condition());
    }
}
