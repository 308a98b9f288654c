/*
 * Loads saved settings from a JSON file when it exists and applies their language to the
 * localization culture. It then builds the desktop main window, passing it the stored command-line
 * arguments and the settings, or a single-view root on other platforms. AddArgs has to run before
 * framework initialization completes, or the window receives null arguments.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using LyricVideoStudio.Utilities;
using LvsInstaller.Localizations;
using LvsInstaller.Views;
using LvsInstaller.ViewModels;
using System;
using System.IO;
using System.Text.Json;

namespace LvsInstaller;

public partial class App : Application
{
    /// <summary>
    /// Only set by AddArgs; stays null if that was never called.
    /// </summary>
    private static string[]? args;
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        MainView.Settings? settings = null;
        if (File.Exists(MainView.SimpleSettings))
        {
            // A read or parse failure is swallowed, so settings stays null and the default culture
            // is kept.
            try
            {
                settings = JsonSerializer.Deserialize<MainView.Settings>(File.ReadAllText(MainView.SimpleSettings));
            }
            catch (Exception)
            {
            }
        }
        if (settings is not null)
            Locs.Culture = new(LanguageAsString(settings.Language));
        if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Only the desktop path receives args and settings; the single-view path below gets
            // neither.
            desktop.MainWindow = new MainWindow(args, settings)
            {
                DataContext = new MainViewModel(),
            };
        }
        else if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.ISingleViewApplicationLifetime singleViewPlatform)
        {
            singleViewPlatform.MainView = new MainView()
            {
                DataContext = new MainViewModel()
            };
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Maps each listed language to a culture tag, for example Suomeksi to "fi-FI"; an unlisted
    /// value returns the empty string.
    /// </summary>
    public string LanguageAsString(MainView.SupportedLanguages language)
    {
        string languageCulture = "";
        switch (language){
            case MainView.SupportedLanguages.English:
                languageCulture = "en-US";
                break;
            case MainView.SupportedLanguages.Español:
                languageCulture = "es-ES";
                break;
            case MainView.SupportedLanguages.Deutsch:
                languageCulture = "de-DE";
                break;
            case MainView.SupportedLanguages.Suomeksi:
                languageCulture = "fi-FI";
                break;
            case MainView.SupportedLanguages.Français:
                languageCulture = "fr-FR";
                break;
            case MainView.SupportedLanguages.简体中文:
                languageCulture = "zh-CN";
                break;
        }
        return languageCulture;
    }

    /// <summary>
    /// Stores the arguments for the main window built at framework initialization.
    /// </summary>
    public static void AddArgs(string[] arguments)
    {
        args = arguments;
    }
}
