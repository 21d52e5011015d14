using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalvaDex.Desktop.ViewModels;

/// <summary>
/// Base class for all ELLEREL Anti-Cheat ViewModels.
/// Provides INotifyPropertyChanged implementation via CommunityToolkit.Mvvm.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
