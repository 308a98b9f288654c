/*
 * Checks that each SupportedLanguages value maps through App.LanguageAsString to a culture with
 * its own resource texts. It also checks that an install path typed into the view is saved to the
 * options file and read back into a newly opened view.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using LvsInstaller.Localizations;
using LvsInstaller.Views;
using Xunit;

namespace LvsInstaller.Tests;

public class LanguageAndOptionsTests
{
    [AvaloniaFact]
    public void Each_language_of_App_has_its_own_texts()
    {
        var app = (App)Application.Current!;
        // The invariant culture gives the neutral resources, which this test takes as the English
        // text.
        Locs.Culture = CultureInfo.InvariantCulture;
        var english = Locs.installBtnLabel;
        try
        {
            foreach (var language in Enum.GetValues<MainView.SupportedLanguages>())
            {
                Locs.Culture = new(app.LanguageAsString(language));
                if (language == MainView.SupportedLanguages.English)
                    Assert.Equal(english, Locs.installBtnLabel);
                else
                    Assert.NotEqual(english, Locs.installBtnLabel);
            }
        }
        finally
        {
            // Resetting to null returns Locs to the current UI culture for the other tests.
            Locs.Culture = null;
        }
    }

    [AvaloniaFact]
    public async Task The_last_install_path_is_kept_in_the_options_file()
    {
        // Deleting the options file first ensures that a later match comes from this test's own
        // save.
        File.Delete(MainView.SimpleSettings);
        var folder = Directory.CreateTempSubdirectory().FullName;
        var view = TestApp.Open(new MainView.Settings());
        await TestApp.Until(() => view.Get<ComboBox>("locCombo").ItemCount > 0);
        view.Get<TextBox>("installPathBox").Text = folder;

        MainView.Settings? Saved() => File.Exists(MainView.SimpleSettings)
            ? JsonSerializer.Deserialize<MainView.Settings>(File.ReadAllText(MainView.SimpleSettings)) : null;
        await TestApp.Until(() => Saved()?.LastPath == folder);

        var reopened = TestApp.Open(Saved()!);
        await TestApp.Until(() => reopened.Get<TextBox>("installPathBox").Text == folder);
    }
}
