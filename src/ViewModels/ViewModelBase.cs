/*
 * Shared base for view models, giving them ReactiveUI change notification through ReactiveObject.
 */
using ReactiveUI;

namespace LvsInstaller.ViewModels;

public class ViewModelBase : ReactiveObject
{
    
}
