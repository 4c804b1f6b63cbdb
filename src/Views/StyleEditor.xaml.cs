using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DomeSim.Core.Configuration;

namespace DomeSim.App.Views;

/// <summary>
/// A click-the-swatch color picker bound to one <see cref="StyleConfig"/>.
/// </summary>
public partial class StyleEditor : UserControl
{
    /// <summary>Hue swatches offered by the palette.</summary>
    public static readonly string[] Swatches =
    {
        "#7EC8FF", "#4FB0E8", "#7CFFB2", "#5FD08A", "#FFE66D", "#FFB454",
        "#FF8A5C", "#FF5C7A", "#FF9BE0", "#C8A0FF", "#C8D8E6", "#8FA6B5",
    };

    /// <summary>Loads the XAML layout and fills the palette with the swatches.</summary>
    public StyleEditor()
    {
        InitializeComponent();
        // The palette items are the hex strings themselves.
        Palette.ItemsSource = Swatches;
    }

    private void OnSwatchClicked(object sender, MouseButtonEventArgs e)
    {
        // The click is ignored unless the swatch carries its hex string in Tag and the DataContext
        // is a StyleConfig.
        if (sender is FrameworkElement element && element.Tag is string hex && DataContext is StyleConfig style)
            style.ColorHex = hex;
    }
}
