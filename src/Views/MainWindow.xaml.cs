/*
 * Hosts the main window by creating the view model on this window's dispatcher, giving it the
 * viewport, and letting the viewport pull scenes from it and report each finished render back.
 * Button handlers forward view presets, model-only toggling and configuration open or save to the
 * view model. On load it sets the isometric view, reports any configuration load error, then
 * auto-connects. Closing starts the view model's shutdown.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using DomeSim.App.Rendering;
using DomeSim.App.ViewModels;
using Microsoft.Win32;

namespace DomeSim.App.Views;

/// <summary>
/// Main application window: 3D observatory viewport alongside the device control panels.
/// Wires the ViewModel to the scene renderer and view preset controls.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    /// <summary>Creates the ViewModel, connects it to the viewport, and on load applies the isometric view and auto-connects.</summary>
    public MainWindow()
    {
        InitializeComponent();

        // Created before DataContext and the viewport wiring because every later line reads it.
        _vm = new MainViewModel(Dispatcher);
        DataContext = _vm;
        _vm.Viewport = Viewport;

        // A method group, so the viewport asks the view model for the scene whenever it needs one.
        Viewport.SceneSource = _vm.GetScene;
        // The opacities are copied from the view model once, at construction.
        Viewport.Renderer.GlobalSurfaceOpacity = _vm.GlobalSurfaceOpacity;
        Viewport.Renderer.GlobalLineOpacity = _vm.GlobalLineOpacity;
        // After each frame the view model refreshes its render statistics.
        Viewport.Rendered += (_, _) => _vm.UpdateRenderStats();

        Loaded += async (_, _) =>
        {
            _vm.ApplyViewPreset(ViewPreset.Isometric);
            // MessageBox.Show is modal, so auto-connect begins only after the user dismisses this
            // warning.
            if (_vm.ConfigLoadError is not null)
                MessageBox.Show(this, _vm.ConfigLoadError + "\n\nDefaults are shown; the file is kept as it is until you save.",
                    "Could not open the saved configuration", MessageBoxButton.OK, MessageBoxImage.Warning);
            await _vm.AutoConnectAsync();
        };
    }

    private void OnViewIso(object sender, RoutedEventArgs e) => _vm.ApplyViewPreset(ViewPreset.Isometric);
    private void OnViewTop(object sender, RoutedEventArgs e) => _vm.ApplyViewPreset(ViewPreset.Top);
    private void OnViewSouth(object sender, RoutedEventArgs e) => _vm.ApplyViewPreset(ViewPreset.South);
    private void OnViewEast(object sender, RoutedEventArgs e) => _vm.ApplyViewPreset(ViewPreset.East);
    private void OnViewInside(object sender, RoutedEventArgs e) => _vm.ApplyViewPreset(ViewPreset.Inside);

    private void OnEnterModelOnlyView(object sender, RoutedEventArgs e) => _vm.IsModelOnlyView = true;
    private void OnExitModelOnlyView(object sender, RoutedEventArgs e) => _vm.IsModelOnlyView = false;

    private void OnSaveConfig(object sender, RoutedEventArgs e)
    {
        // Passing null leaves the target to SaveConfig, whose returned path is shown to the user.
        var path = _vm.SaveConfig(null);
        MessageBox.Show(this, "Saved to " + path, "DomeSim", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnSaveConfigAs(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Observatory configuration (*.json)|*.json|All files (*.*)|*.*",
            FileName = "observatory.json",
        };
        // ShowDialog returns a nullable bool, so only an explicit true saves and Cancel does
        // nothing.
        if (dialog.ShowDialog(this) == true)
            _vm.SaveConfig(dialog.FileName);
    }

    private void OnOpenConfig(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Observatory configuration (*.json)|*.json|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != true)
            return;

        // Load failures show a warning here instead of reaching the application-wide handler.
        try
        {
            _vm.LoadConfig(dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not open that configuration", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnOpenLink(object sender, RequestNavigateEventArgs e)
    {
        // Set before launching so the hyperlink's own navigation is suppressed even if starting
        // the process throws.
        e.Handled = true;
        try
        {
            // UseShellExecute lets the operating system open the URI with its default handler.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not open that link", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Shuts down the ViewModel as the window closes.</summary>
    protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // Because the method is async void, the window keeps closing once this await yields, and
        // shutdown finishes afterwards.
        await _vm.ShutdownAsync();
    }
}
