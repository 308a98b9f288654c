/*
 * Drives the main view end to end against a FolderServer holding a version list and two zipped
 * packages. xUnit makes a new instance per test, so each test gets its own server and temporary
 * install folder. The constructor points INSTALLER_BASE_URL at that server before any view opens.
 * Tests click buttons by raising ClickEvent, then poll with TestApp.Until, checking the controls,
 * the install folder and the error label.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using LvsInstaller.Localizations;
using LvsInstaller.Views;
using Xunit;

namespace LvsInstaller.Tests;

public class InstallerTests : IDisposable
{
    /// <summary>
    /// v1.5 has no package on the server, so the view should leave it out of the version list; each
    /// vX.Y line starts a changelog block.
    /// </summary>
    const string VersionList = "v2.0\n- New export dialog\n- Opens 1.0 projects\nv1.5\n- Never packaged\nv1.0\n- First release\n";
    const string SupportEmail = "support@vendor.example";
    readonly FolderServer _server = new();
    readonly string _installFolder = Directory.CreateTempSubdirectory().FullName;

    public InstallerTests()
    {
        // Set before any view opens, so each version list and package request goes to this test's
        // server.
        Environment.SetEnvironmentVariable("INSTALLER_BASE_URL", _server.BaseUrl);
        File.WriteAllText(Path.Combine(_server.Folder, "currentVersionFixes.txt"), VersionList);
        WritePackage("2.0");
        WritePackage("1.0");
    }

    public void Dispose() => _server.Dispose();

    /// <summary>A package as the update server holds it: the program, which leaves a file behind
    /// when run, and the version file.</summary>
    void WritePackage(string version)
    {
        using var zip = ZipFile.Open(Path.Combine(_server.Folder, $"LyricVideoStudio_linux_{version}.zip"), ZipArchiveMode.Create);
        var program = zip.CreateEntry("LyricVideoStudio.linux");
        // Unix mode 100755 (regular file, rwxr-xr-x) goes in the upper 16 bits of the external
        // attributes, so the unzipped script can run.
        program.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
        using (var writer = new StreamWriter(program.Open()))
            writer.Write("#!/bin/sh\ntouch \"$(dirname \"$0\")/opened\"\n");
        using (var writer = new StreamWriter(zip.CreateEntry("currentVersionFixes.txt").Open()))
            writer.Write($"v{version}\n");
    }

    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// A null Text counts as no error.
    /// </summary>
    static string ErrorText(MainView view) => view.Get<TextBlock>("errroLabel").Text ?? "";

    [AvaloniaFact]
    public async Task Lists_only_packaged_versions_newest_first_with_their_changelog()
    {
        var view = TestApp.Open(new MainView.Settings(), _installFolder);
        var combo = view.Get<ComboBox>("updatedVersionCombo");
        var changelog = view.Get<TextBlock>("currentVersionChangeLog");
        // The changelog shows only the selected version's block, which ends at the next vX.Y line.
        await TestApp.Until(() => changelog.Text?.Trim() == "v2.0\n- New export dialog\n- Opens 1.0 projects");
        Assert.Equal(["2.0", "1.0"], combo.Items);
        Assert.Equal("2.0", combo.SelectedItem);
        Assert.True(view.Get<Button>("installBtn").IsEnabled);

        combo.SelectedItem = "1.0";
        await TestApp.Until(() => changelog.Text?.Trim() == "v1.0\n- First release");
    }

    [AvaloniaFact]
    public async Task Install_unzips_the_package_then_Open_runs_the_program()
    {
        var view = TestApp.Open(new MainView.Settings(), _installFolder);
        var install = view.Get<Button>("installBtn");
        var open = view.Get<Button>("launchBtn");
        await TestApp.Until(() => install.IsEnabled);
        Assert.False(open.IsEnabled);

        Click(install);
        await TestApp.Until(() => view.Get<TextBlock>("currentVersionText").Text == "v2.0");
        Assert.True(File.Exists(Path.Combine(_installFolder, "LyricVideoStudio.linux")));
        await TestApp.Until(() => view.Get<ProgressBar>("progress").Value == 1);
        Assert.True(open.IsEnabled);

        Click(open);
        await TestApp.Until(() => File.Exists(Path.Combine(_installFolder, "opened")));
        Assert.Equal("", ErrorText(view));
    }

    [AvaloniaFact]
    public async Task Open_shows_the_launch_error_when_the_program_cannot_start()
    {
        // A non-executable text file where the program goes lets the Open button enable but makes
        // the launch fail.
        File.WriteAllText(Path.Combine(_installFolder, "LyricVideoStudio.linux"), "not a program");
        var view = TestApp.Open(new MainView.Settings(), _installFolder);
        var open = view.Get<Button>("launchBtn");
        await TestApp.Until(() => open.IsEnabled);

        Click(open);
        // Only the text before the first {0} placeholder is compared, since what fills it varies.
        await TestApp.Until(() => ErrorText(view).StartsWith(Locs.ErrorLaunchingTheProgramExMessageContactSupport_supportEmail.Split("{0}")[0]));
    }

    [AvaloniaFact]
    public async Task An_empty_version_list_shows_the_reading_error()
    {
        // An empty list from a server that answers counts as a reading error, unlike the loading
        // error shown when no server answers.
        File.WriteAllText(Path.Combine(_server.Folder, "currentVersionFixes.txt"), "");
        var view = TestApp.Open(new MainView.Settings(), _installFolder);
        await TestApp.Until(() => ErrorText(view) == string.Format(Locs.ErrorReadingVersionTextContactSupport_supportEmail, SupportEmail));
    }

    [AvaloniaFact]
    public async Task No_server_shows_the_loading_error()
    {
        // Closing the listener before the view opens makes the version list request fail.
        _server.Dispose();
        var view = TestApp.Open(new MainView.Settings(), _installFolder);
        await TestApp.Until(() => ErrorText(view).StartsWith(string.Format(
            Locs.ErrorLoadingVersionTextMakeSureYourComputerIsConnectedToInternetIfSoContactSupport_updatedVersionErrorExMessage, SupportEmail)));
    }

    [AvaloniaFact]
    public async Task A_package_that_is_not_a_zip_shows_the_download_error()
    {
        // Overwrites the 2.0 package, so the list still offers 2.0 but its download cannot be
        // unzipped.
        File.WriteAllText(Path.Combine(_server.Folder, "LyricVideoStudio_linux_2.0.zip"), "not a zip");
        var view = TestApp.Open(new MainView.Settings(), _installFolder);
        var install = view.Get<Button>("installBtn");
        await TestApp.Until(() => install.IsEnabled && !string.IsNullOrEmpty(view.Get<TextBlock>("currentVersionChangeLog").Text));
        // The start runs its check twice; the later one clears the error text, so it must end first.
        await Task.Delay(250);

        Click(install);
        await TestApp.Until(() => ErrorText(view).StartsWith(Locs.ErrorDownloadingThePackageResContactSupport_updatedVersion.Split("{0}")[0]));
        // A failed unzip must leave none of the program in the install folder.
        Assert.False(File.Exists(Path.Combine(_installFolder, "LyricVideoStudio.linux")));
    }
}
