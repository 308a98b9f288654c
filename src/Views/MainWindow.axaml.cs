/*
 * Window that stores startup arguments and settings, then passes them to its main content view
 * once loaded.
 */
using Avalonia.Controls;

namespace LvsInstaller.Views;

public partial class MainWindow : Window
{
    readonly string[] args;
    readonly MainView.Settings settings;

    #pragma warning disable CS8618
    /// <summary>
    /// This constructor leaves both readonly fields unset, so the CS8618 warning is suppressed
    /// around it.
    /// </summary>
    public MainWindow() 
    #pragma warning restore CS8618
    {
    }

    public MainWindow(string[] args, MainView.Settings settings)
    {
        InitializeComponent();
        this.args = args;
        this.settings = settings;
        Loaded += MainWindow_Loaded;
    }

    private void MainWindow_Loaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A null settings is replaced with a newly constructed default instance.
        MainContentView.AddArgs(args, settings ?? new());
    }
}
