/*
 * Runs an installer view that reads a version listing from a server, keeps the versions whose
 * archives exist, and downloads and extracts the chosen one into a picked folder. On start, a
 * background task fetches the listing, probes each version's archive with a HEAD request and fills
 * the version picker. Picking a folder or a version updates the shared fields
 * `_currentInstallationPath`, `_updatedVersion` and `_urlToUpdatedBinary`; the install handler
 * reads these to download to the documents folder, extract and, on Windows, add shortcuts.
 * `AddArgs` must run after construction, because it stores the settings and calls
 * `InitializeView`, which wires the handlers and starts the remote check. Preference changes are
 * written as JSON to a file in the working directory, and a language change restarts the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LvsInstaller.Localizations;
using LyricVideoStudio.Utilities;
using WindowsShortcutFactory;
using Process = System.Diagnostics.Process;

namespace LvsInstaller.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// The listing name and archive names are appended to this root; the constructor replaces it
    /// when the `INSTALLER_BASE_URL` environment variable is set.
    /// </summary>
    private string _baseUrl = "https://files.example/LvsBinaries/sw/";


    /// <summary>
    /// Name of the version listing, fetched relative to `_baseUrl` and also looked for inside the
    /// install folder to show the local version.
    /// </summary>
    private string _version = "currentVersionFixes.txt";

    private string _supportEmail = "support@vendor.example";

    /// <summary>
    /// `{0}` takes a version with its leading letter stripped; the same pattern names the remote
    /// archive and the temporary download.
    /// </summary>
    private string _serverFilePattern = OperatingSystem.IsLinux() ? "LyricVideoStudio_linux_{0}.zip" : "LyricVideoStudio_{0}.zip";



    /// <summary>
    /// The version to install, without its leading letter; first set to the first listed version,
    /// then by the version picker.
    /// </summary>
    private string _updatedVersion = "";

    /// <summary>
    /// Assigned only in the version picker's selection handler; the install handler downloads from
    /// this URL.
    /// </summary>
    private string _urlToUpdatedBinary = "";
    
    private string _currentInstallationPath = "";
    
    /// <summary>
    /// With an infinite timeout, a long archive download is not cut off by the client's default
    /// timeout.
    /// </summary>
    private HttpClient _client = new(){Timeout = Timeout.InfiniteTimeSpan};

    /// <summary>
    /// True when a non-empty path came from the command line, so `InitializeView` keeps it instead
    /// of the saved path.
    /// </summary>
    private bool _pathFromArgs;

    private Settings _currentSettings = new();

    /// <summary>
    /// Set by the background check once any archive answers its HEAD request with success; the
    /// install button stays disabled until then.
    /// </summary>
    private bool _remoteOk;

    public enum SupportedLanguages
    {
        English,
        Deutsch,
        Français,
        Español,
        Suomeksi,
        简体中文
    }
    
    /// <summary>
    /// A relative path, so the file is read and written in the current working directory.
    /// </summary>
    public const string SimpleSettings = "./lvsInstallerOptions.ini";

    public MainView()
    {
        InitializeComponent();
        _baseUrl = Environment.GetEnvironmentVariable("INSTALLER_BASE_URL") ?? _baseUrl;
    }
    
    /// <summary>
    /// Treats `args[0]` as the install folder. The remote check has not started yet, so `_remoteOk`
    /// is false here and install stays disabled until `CheckLocalVersion` re-evaluates it. Launch
    /// is enabled only when the executable already exists in that folder.
    /// </summary>
    internal void AddArgs(string[] args, Settings settings)
    {
        _currentSettings = settings;
        if (args is not null && args.Length>0)
        {
            installPathBox.Text = args[0];
            _pathFromArgs = !string.IsNullOrEmpty(installPathBox.Text);
            SetInstallBtnValidity(Directory.Exists(installPathBox.Text) && _remoteOk);
            SetLaunchBtnValidity(Directory.Exists(installPathBox.Text)
                                 && File.Exists(GetFinalExecutablePath(args[0])));
        }
        
        InitializeView();

    }

    private string _fileContent = "";

    /// <summary>
    /// Recomputed on every read, so it follows the current install path.
    /// </summary>
    private string _finalExePath => GetFinalExecutablePath(_currentInstallationPath);

    /// <summary>
    /// Windows and Linux builds use different executable names.
    /// </summary>
    private static string? AppExecutableName => OperatingSystem.IsLinux() ? "LyricVideoStudio.linux" : "LyricVideoStudio.exe";

    private void InitializeView()
    {
        installBtn.Click += InstallBtn_Click;
        launchBtn.Click += LaunchBtn_Click;
        
        pickBtn.Click += PickBtn_Click;
        
        // The items are enum names, so the saved language's `ToString()` matches one of them.
        foreach (var lang in Enum.GetNames<SupportedLanguages>())
        {
            locCombo.Items.Add(lang);
        }

        // The selection is set before the handler is attached, so the initial value does not
        // trigger a restart.
        locCombo.SelectedItem = _currentSettings.Language.ToString();
        locCombo.SelectionChanged += LocCombo_SelectionChanged;

        createStartMenuShotcut.IsChecked = _currentSettings.SaveMenuIcon;
        createDesktopShortcut.IsChecked = _currentSettings.SaveDesktopIcon;
        
        // Shortcuts are created only on Windows. The boxes are unchecked before their change
        // handler is attached, so the saved preferences are not overwritten.
        if (!OperatingSystem.IsWindows())
        {
            createDesktopShortcut.IsChecked = false;
            createDesktopShortcut.IsVisible = false;
            createDesktopShortcutLabel.IsVisible = false;

            createStartMenuShotcut.IsChecked = false;
            createStartMenuShotcut.IsVisible = false;
            createStartMenuShotcutLabel.IsVisible = false;
        }
        
        if (!_pathFromArgs)
        {
            installPathBox.Text = _currentSettings.LastPath;
        }
        
        createDesktopShortcut.IsCheckedChanged+=Checkbox_IsCheckedChanged;
        createStartMenuShotcut.IsCheckedChanged+=Checkbox_IsCheckedChanged;
        
        installPathBox.TextChanged += InstallPathBox_TextChanged;

        // Runs off the UI thread; every control update goes through the dispatcher. For a listing
        // of `v2.1`, `text`, `v2.0`, `_updatedVersion` becomes `2.1` and both archives are probed.
        // Only versions that answer the probe reach the picker, whose first entry is selected.
        _ = Task.Run(async () =>
        {
            try
            {
                var resp = await _client.GetAsync(_baseUrl + _version);
                resp.EnsureSuccessStatusCode();

                _fileContent = await resp.Content.ReadAsStringAsync();
                // An empty listing shows a support message and stops here, leaving `_remoteOk`
                // false.
                if (string.IsNullOrEmpty(_fileContent))
                {
                    await Dispatcher.UIThread.InvokeAsync(() => errroLabel.Text = string.Format(Locs.ErrorReadingVersionTextContactSupport_supportEmail, _supportEmail));
                    return;
                }
                var versions = Versions(_fileContent);
                List<string> versionsValid = [];
                if (versions.Count > 0)
                {
                    _updatedVersion = versions[0][1..];
                    foreach (var v in versions)
                    {
                        var version = v[1..];
                        var urlOfFileToCheck = _baseUrl + string.Format(_serverFilePattern, version);
                        using var request = new HttpRequestMessage(HttpMethod.Head, urlOfFileToCheck);
                        using var serverRep = await _client.SendAsync(request);
                        if (serverRep.IsSuccessStatusCode)
                        {
                            versionsValid.Add(version);
                            _remoteOk = true;
                        }
                    }

                    if (versionsValid.Count> 0)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            updatedVersionCombo.ItemsSource = versionsValid;
                            updatedVersionCombo.SelectedItem = versionsValid.First();
                        });
                        
                        // Runs only when at least one archive exists, to refresh the local
                        // version, the button state and the changelog.
                        await CheckLocalVersion();
                    }

                }

            }
            catch (Exception ex)
            {
                await Dispatcher.UIThread.InvokeAsync(() => errroLabel.Text = string.Format(Locs.ErrorLoadingVersionTextMakeSureYourComputerIsConnectedToInternetIfSoContactSupport_updatedVersionErrorExMessage, _supportEmail,ex.Message));
                throw;
            }
        });
    }

    /// <summary>
    /// Saves the chosen language, starts a new copy of the current executable (falling back to a
    /// relative name when the process path is unknown), then shuts this one down.
    /// </summary>
    private void LocCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if(Enum.TryParse<SupportedLanguages>(locCombo.SelectedItem as string, true, out var res))
        {
            _currentSettings.Language = res;
            SaveSettings();
            Process.Start(Environment.ProcessPath ?? (OperatingSystem.IsLinux() ? "./LvsInstaller.Desktop" : "./LvsInstaller.Desktop.exe"));
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown();
            }
            return;
        }
    }

    /// <summary>
    /// Both boxes are read on every change, so the saved pair always matches the two controls.
    /// </summary>
    private void Checkbox_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        _currentSettings.SaveMenuIcon = createStartMenuShotcut.IsChecked.GetValueOrDefault();
        _currentSettings.SaveDesktopIcon = createDesktopShortcut.IsChecked.GetValueOrDefault();
        SaveSettings();
    }
    
    /// <summary>
    /// The old file is deleted before writing, and write errors are ignored, so a failed write
    /// leaves no settings file.
    /// </summary>
    private void SaveSettings()
    {
        if (File.Exists(SimpleSettings))
        {
            File.Delete(SimpleSettings);
        }

        try
        {
            File.WriteAllText(SimpleSettings, JsonSerializer.Serialize(_currentSettings));
        }
        catch (Exception )
        {
           
        }

    }

    /// <summary>
    /// Keeps trimmed lines that start with `v` or `V` followed by a digit. For example, `  v1.5 `,
    /// `V2`, `video` and `v` give `v1.5` and `V2`; `video` fails the digit test and `v` fails the
    /// length test.
    /// </summary>
    private static List<string> Versions(string text)
    {
        return text.Split('\n')
            .Where((s) => s.Trim().StartsWith("v", StringComparison.CurrentCultureIgnoreCase))
            .Select(s => s.Trim()).Where(s=>s.Length > 1 && Char.IsNumber(s[1])).ToList();
    }
    
    /// <summary>
    /// Shows the first version line of the install folder's own listing, re-checks the install
    /// button and folder hint, then cuts the changelog for `_updatedVersion` out of the remote
    /// listing.
    /// </summary>
    private async Task CheckLocalVersion()
    {
        if (!string.IsNullOrEmpty(_currentInstallationPath))
        {
            var currentVersion = Path.Combine(_currentInstallationPath , "currentVersionFixes.txt");
            if(!string.IsNullOrEmpty(_currentInstallationPath) && File.Exists(currentVersion))
            {
                // `FileShare.ReadWrite` lets the file open even while another process has it open
                // for writing.
                using var fs = new FileStream(currentVersion, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var textReader = new StreamReader(fs);
               
                var fileContent = textReader.ReadToEnd();
                var localSplit = Versions(fileContent);
                if (localSplit.Count > 0)
                {
                    await Dispatcher.UIThread.InvokeAsync(() => currentVersionText.Text = localSplit[0]);
                }
            }
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            SetInstallBtnValidity(Directory.Exists(installPathBox.Text) && _remoteOk);
        });
        
        await Dispatcher.UIThread.InvokeAsync(() => errroLabel.Text = Directory.Exists(installPathBox.Text) ? "" : Locs.SelectInstallationFolderToContinue);
        // With `_updatedVersion` set to `2.1` and lines `v2.1`, `A`, `B`, `v2.0`, `C`, the result
        // is `v2.1`, `A`, `B`, each followed by a newline. Collection starts at the matching
        // version line and ends at the next version line.
        string changeLog = "";
        var split = _fileContent.Split('\n');
        foreach (var s in split)
        {
            if (Versions(s).Select(v => v[1..]).Contains(_updatedVersion))
            {
                changeLog += s + "\n";
                continue;
            }
            if (!string.IsNullOrEmpty(changeLog))
            {
                // Unlike `Versions`, this test uses the untrimmed line, so only a version line
                // starting in the first column ends the block.
                if (s.StartsWith("v", StringComparison.CurrentCultureIgnoreCase) && s.Length > 1 && Char.IsNumber(s[1]))
                {
                    break;
                }
                changeLog += s + "\n";
            }
        }
        await Dispatcher.UIThread.InvokeAsync(() => currentVersionChangeLog.Text = changeLog);
    }
    
    /// <summary>
    /// Runs the folder picker through the dispatcher because the storage provider must be used on
    /// the UI thread. The suggested start location is the parent of the current install path.
    /// </summary>
    private void PickBtn_Click(object? sender, RoutedEventArgs e)
    {
        var tp = TopLevel.GetTopLevel(this);
        _ = Task.Run(async () =>
        {
            var pickOptions = new FolderPickerOpenOptions { AllowMultiple = false };
            var res = await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var folder =
                    await tp!.StorageProvider.TryGetFolderFromPathAsync(
                        Path.GetDirectoryName(_currentInstallationPath));
                pickOptions.SuggestedStartLocation = folder;
                pickOptions.Title = Locs.PickFolderToExtractTheBinaries;
                try
                {
                    return await tp.StorageProvider.OpenFolderPickerAsync(pickOptions);
                }
                catch (Exception ex)
                {
                    return null;
                }
            });
            if (res is not null && res.Any())
            {
                // A picked folder that does not exist yet is created before it is used.
                var finalPath = res.First().TryGetLocalPath();
                if (!Directory.Exists(finalPath))
                {
                    Directory.CreateDirectory(finalPath);
                }

                await Dispatcher.UIThread.InvokeAsync(() => installPathBox.Text =finalPath);
                CheckLocalVersion();
            }
        });
    }

    /// <summary>
    /// Launch stays disabled for three seconds after a successful start, which blocks repeated
    /// clicks. On failure it is re-enabled at once.
    /// </summary>
    private void LaunchBtn_Click(object? sender, RoutedEventArgs e)
    {
        launchBtn.IsEnabled = false;
        try
        {
            Process.Start(_finalExePath);
            _ = Task.Run(async () =>
            {
                await Task.Delay(3000);
                await Dispatcher.UIThread.InvokeAsync(() => launchBtn.IsEnabled = true);
            });
        }
        catch (Exception ex)
        {
            errroLabel.Text = string.Format(Locs.ErrorLaunchingTheProgramExMessageContactSupport_supportEmail, ex.Message, _supportEmail);
            launchBtn.IsEnabled = true;
        }
    }
    /// <summary>
    /// The checkbox values are read here on the UI thread, because the background task cannot read
    /// the controls.
    /// </summary>
    private void InstallBtn_Click(object? sender, RoutedEventArgs e)
    {
        launchBtn.IsEnabled = false;

        installBtn.IsEnabled = false;

        progress.Value = 0;

        var addDesktopShorcut = createDesktopShortcut.IsChecked.GetValueOrDefault();
        
        var addStartMenuShorcut = createStartMenuShotcut.IsChecked.GetValueOrDefault();
        
        _ = Task.Run(async () =>
        {
            // Each progress report is posted to the UI thread to move the bar.
            Action<float> progressCallback = async (f) =>
            {
                await Dispatcher.UIThread.InvokeAsync(() => progress.Value = f);
            };

            try
            {
                // The temporary archive goes in the documents folder under the archive name. An
                // older copy is deleted first, because `FileMode.CreateNew` throws if the file
                // exists.
                var tempFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),string.Format(_serverFilePattern, _updatedVersion));
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
                using var fs = new FileStream(tempFile, FileMode.CreateNew);
                // A non-empty result is treated as an error message, and an empty one as success.
                var res = await _client.DownloadAsync(_urlToUpdatedBinary, fs,new Progress<float>(progressCallback));

                // The stream is closed before extraction so the archive is no longer held open.
                fs.Close();

                if (!string.IsNullOrEmpty(res))
                {
                    await Dispatcher.UIThread.InvokeAsync(() => errroLabel.Text = string.Format(Locs.ErrorDownloadingThePackageResContactSupport_updatedVersion, res, _supportEmail));
                }
                else
                {
                    
                    // `overwriteFiles` set to true replaces files from an earlier install.
                    ZipFile.ExtractToDirectory(tempFile, _currentInstallationPath,true);
                    
                    await Dispatcher.UIThread.InvokeAsync(() => launchBtn.IsEnabled = true);

                    var linkName = "Lyric Video Studio.lnk";

                    var cachedIconfFile = Path.Combine(_currentInstallationPath, "lvsIconV2.ico");

                    if (OperatingSystem.IsWindows())
                    {
                        // One shortcut object is saved to both locations; a link that already
                        // exists is left as it is.
                        using var shortcut = new WindowsShortcut
                        {
                            Path = _finalExePath,
                            Description = Locs.ShortcutToLyricVideoStudio,
                            IconLocation = new IconLocation(cachedIconfFile)
                        };

                        if (addDesktopShorcut)
                        {
                            var desktopPath = Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), linkName);
                            if (!File.Exists(desktopPath))
                            {
                                shortcut.Save(desktopPath);
                            }
                        }

                        if (addStartMenuShorcut)
                        {
                            var appStartMenu = Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), linkName);

                            if (!File.Exists(appStartMenu))
                            {
                                shortcut.Save(appStartMenu);
                            }
                        }
                    }

                    // Failure to delete the temporary archive is ignored, since the install itself
                    // has already finished.
                    try
                    {
                        File.Delete(tempFile);
                    }
                    catch (Exception ex)
                    {

                    }
                    await CheckLocalVersion();
                }
                
            }
            catch (Exception ex)
            {
                await Dispatcher.UIThread.InvokeAsync(() => errroLabel.Text = string.Format(Locs.ErrorDownloadingThePackageResContactSupport_updatedVersion, _updatedVersion+", "+ex.Message, _supportEmail));
            }

            // Reached after success and after errors, so install is always re-enabled. Launch is
            // re-enabled only after a successful extraction.
            await Dispatcher.UIThread.InvokeAsync(()=> installBtn.IsEnabled = true);
        });
    }

    /// <summary>
    /// Every edit updates the shared path, re-checks install and saves the path as the last used
    /// one.
    /// </summary>
    private void InstallPathBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        _currentInstallationPath = installPathBox.Text;
        SetInstallBtnValidity(Directory.Exists(installPathBox.Text) && _remoteOk);
        _currentSettings.LastPath = _currentInstallationPath;
        SaveSettings();
    }
    
    /// <summary>
    /// A valid state clears the error label; an invalid one leaves any existing message.
    /// </summary>
    private void SetInstallBtnValidity(bool valid)
    {
        installBtn.IsEnabled = valid;
        if (valid)
        {
            errroLabel.Text = "";
        }
    }
    
    private void SetLaunchBtnValidity(bool valid)
    {
        launchBtn.IsEnabled = valid;
    }

    private static string GetFinalExecutablePath(string installationPath)
    {
        return Path.Combine(installationPath, AppExecutableName);
    }

    /// <summary>
    /// Keeps the version and its download URL in step, then refreshes the changelog for the new
    /// version.
    /// </summary>
    private void updatedVersionCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        _updatedVersion = updatedVersionCombo.SelectedItem as string;
        _urlToUpdatedBinary = _baseUrl + string.Format(_serverFilePattern, _updatedVersion);
        CheckLocalVersion();
    }
    

    /// <summary>
    /// Serialized with `JsonSerializer` defaults into `SimpleSettings`. `LastPath` has no
    /// initializer, so a new instance holds null.
    /// </summary>
    public class Settings
    {
        public string LastPath {get;set;}
        public bool SaveDesktopIcon {get;set;}
        public bool SaveMenuIcon {get;set;}
        public SupportedLanguages Language {get;set;}
    }
}
