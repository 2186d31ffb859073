/*
 * Hosts the main window: its constructor hands MainContent to the shared NavigationService, so
 * later navigation renders there, then sets a bordered, resizable 1280 by 800 window.
 */
using System.Windows;
using Odyssey.WPF.Common.Services.Navigation;

namespace Odyssey.WPF.Teacher;

public partial class MainWindow : Window
{
    private readonly NavigationService _navigationService;

    public MainWindow(NavigationService navigationService)
    {
        InitializeComponent();
        _navigationService = navigationService;
        _navigationService.Initialize(MainContent);

        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.SingleBorderWindow;
        ResizeMode = ResizeMode.CanResize;
        Width  = 1280;
        Height = 800;
    }
}
