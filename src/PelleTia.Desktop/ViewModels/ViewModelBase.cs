/*
 * Empty base for view models; change notification comes from ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelleTia.Desktop.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
