/*
 * Empty base giving view models CommunityToolkit's property-change notification support.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DragonDrop.ViewModels;

public class ViewModelBase : ObservableObject
{
}
