/*
 * Shared base giving view models ObservableObject's change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NKnxUpdateV4Gui.ViewModels
{
    public class ViewModelBase : ObservableObject
    {
    }
}
