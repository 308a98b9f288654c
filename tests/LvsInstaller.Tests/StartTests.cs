/*
 * Checks that the first argument becomes the install path shown in the view, even when that folder
 * does not exist, and that Install stays disabled for a missing folder.
 */
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using LvsInstaller.Views;
using Xunit;

namespace LvsInstaller.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task The_first_argument_is_the_install_folder()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var view = TestApp.Open(new MainView.Settings(), folder);
        await TestApp.Until(() => view.Get<TextBox>("installPathBox").Text == folder);

        var missing = Path.Combine(folder, "missing");
        var other = TestApp.Open(new MainView.Settings(), missing);
        await TestApp.Until(() => other.Get<TextBox>("installPathBox").Text == missing);
        Assert.False(other.Get<Button>("installBtn").IsEnabled);
    }
}
