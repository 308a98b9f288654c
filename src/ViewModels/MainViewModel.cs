/*
 * Main view model, an empty subclass of the shared ReactiveObject-based base.
 */
namespace LvsInstaller.ViewModels;

public class MainViewModel : ViewModelBase {  }
