using System.Windows;
using System.Windows.Controls;

namespace DomeSim.App.Views;

/// <summary>
/// Reusable section of device controls. <c>Extras</c> carries optional per-device controls.
/// </summary>
public partial class DeviceSection : UserControl
{
    /// <summary>Optional per-device controls shown inside the section.</summary>
    public static readonly DependencyProperty ExtrasProperty =
        DependencyProperty.Register(nameof(Extras), typeof(object), typeof(DeviceSection), new PropertyMetadata(null));

    /// <summary>Loads the XAML layout.</summary>
    public DeviceSection()
    {
        InitializeComponent();
    }

    /// <summary>Optional per-device controls shown inside the section.</summary>
    public object? Extras
    {
        // Typed as object, so any content can be placed in the section. Null, the default, means
        // no extra controls.
        get => GetValue(ExtrasProperty);
        set => SetValue(ExtrasProperty, value);
    }
}
