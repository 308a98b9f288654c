/*
 * Starts the installer as an Avalonia desktop app, handing the command-line arguments to App
 * before the app is built and run.
 */
using Avalonia;
using Avalonia.ReactiveUI;
using System;

namespace LvsInstaller;

class Program
{
    // args[0], when given, is the install folder.
    [STAThread]
    public static void Main(string[] args)
    {
        // Runs first because StartWithClassicDesktopLifetime blocks until the app exits.
        App.AddArgs(args);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace()
            .UseReactiveUI();
}
