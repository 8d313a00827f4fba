/*
 * Settings page that hands theme-button clicks and update actions to the injected
 * SettingsViewModel, and starts an update check when it loads.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Lorrevex.App.ViewModels;
using Windows.UI;

namespace Lorrevex.App.Pages;

public sealed partial class SettingsPage : Page
{
    public SettingsPage(SettingsViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();
        Loaded += SettingsPage_Loaded;
    }
    public SettingsViewModel ViewModel { get; }

    /// <summary>
    /// Each theme button passes its mode to SetTheme as a fixed lowercase string.
    /// </summary>
    private void SystemThemeButton_Click(object sender, RoutedEventArgs e) => ViewModel.SetTheme("system");
    private void LightThemeButton_Click(object sender, RoutedEventArgs e) => ViewModel.SetTheme("light");
    private void DarkThemeButton_Click(object sender, RoutedEventArgs e) => ViewModel.SetTheme("dark");
    /// <summary>
    /// Event handlers must be async void, so an exception from the awaited task is not caught here.
    /// </summary>
    private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e) => await ViewModel.CheckForUpdatesAsync();
    /// <summary>
    /// Loaded can fire again whenever the page re-enters the visual tree, so this calls the "Once"
    /// variant.
    /// </summary>
    private async void SettingsPage_Loaded(object sender, RoutedEventArgs e) => await ViewModel.CheckForUpdatesOnceAsync();
    private async void InstallUpdateButton_Click(object sender, RoutedEventArgs e) => await ViewModel.DownloadOrRestartUpdateAsync();
}
