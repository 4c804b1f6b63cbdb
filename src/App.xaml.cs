using System;
using System.IO;
using System.Windows;

namespace DomeSim.App;

/// <summary>Application bootstrapper. Hosts the main window and wires a global exception handler.</summary>
public partial class App : Application
{
    /// <summary>Called by WPF after command-line arguments are parsed and before MainWindow is shown.</summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Attached at startup, this handler sees only exceptions raised on the UI dispatcher
        // thread.
        DispatcherUnhandledException += OnUnhandledException;
    }

    /// <summary>Path to the file that unhandled exceptions are appended to.</summary>
    public static string LogPath => Path.Combine(Path.GetTempPath(), "DomeSim-error.log");

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            // Appends, so entries from earlier runs are kept. Each entry is a sortable timestamp,
            // the full exception text and a blank line.
            File.AppendAllText(LogPath, $"{DateTime.Now:s}{Environment.NewLine}{e.Exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception) { /* never let the logger mask the original error */ }

        MessageBox.Show(
            e.Exception.Message + "\n\nFull detail written to:\n" + LogPath,
            "DomeSim encountered a problem",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);

        // Keep the simulator running rather than tearing the whole app down on a transient error.
        e.Handled = true;
    }
}
