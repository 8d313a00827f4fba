using Microsoft.UI.Xaml.Controls;

namespace Lorrevex.App.Pages;

public sealed partial class StartPage : Page, System.ComponentModel.INotifyPropertyChanged
{
}
