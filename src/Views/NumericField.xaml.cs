using System.Windows;
using System.Windows.Controls;

namespace DomeSim.App.Views;

/// <summary>
/// Labelled number box bound to <see cref="Value"/>, stepping by <see cref="Step"/> between <see cref="Minimum"/> and
/// <see cref="Maximum"/>; with <see cref="IsEditable"/> on, a value can be typed directly.
/// </summary>
public partial class NumericField : UserControl
{
    /// <summary>Caption displayed to the left of the numeric field.</summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(NumericField), new PropertyMetadata(""));

    /// <summary>Optional tooltip text for the control.</summary>
    public static readonly DependencyProperty ToolTipTextProperty =
        DependencyProperty.Register(nameof(ToolTipText), typeof(string), typeof(NumericField), new PropertyMetadata(null));

    /// <summary>The bound numeric value in this control's units.</summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(NumericField), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>Minimum allowed value.</summary>
    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumericField), new PropertyMetadata(0.0));

    /// <summary>Maximum allowed value.</summary>
    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumericField), new PropertyMetadata(100.0));

    /// <summary>Up/down step increment.</summary>
    public static readonly DependencyProperty StepProperty =
        DependencyProperty.Register(nameof(Step), typeof(double), typeof(NumericField), new PropertyMetadata(1.0));

    /// <summary>Whether direct keyboard entry is permitted.</summary>
    public static readonly DependencyProperty IsEditableProperty =
        DependencyProperty.Register(nameof(IsEditable), typeof(bool), typeof(NumericField), new PropertyMetadata(true));

    /// <summary>Loads the XAML layout.</summary>
    public NumericField()
    {
        InitializeComponent();
    }

    /// <summary>Caption displayed to the left of the numeric field.</summary>
    public string Label
    {
        // The default is the empty string, so this is non-null unless null is set explicitly.
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    /// <summary>Optional tooltip text for the control; see <see cref="ToolTipTextProperty"/>.</summary>
    public string? ToolTipText
    {
        // Defaults to null, unlike Label, whose default is the empty string.
        get => (string?)GetValue(ToolTipTextProperty);
        set => SetValue(ToolTipTextProperty, value);
    }

    /// <summary>The bound numeric value in this control's units.</summary>
    public double Value
    {
        // Value is registered BindsTwoWayByDefault, so a plain binding writes edits back without
        // Mode=TwoWay.
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>Minimum allowed value.</summary>
    public double Minimum
    {
        // None of these registrations coerce values. Value is not clamped to Minimum and Maximum
        // here, and nothing keeps Minimum at or below Maximum.
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    /// <summary>Maximum allowed value.</summary>
    public double Maximum
    {
        // Unless set, the range is 0 to 100 with a Step of 1.
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    /// <summary>Up/down step increment.</summary>
    public double Step
    {
        // Step has no validation here, so zero or a negative step is accepted as given.
        get => (double)GetValue(StepProperty);
        set => SetValue(StepProperty, value);
    }

    /// <summary>Whether direct keyboard entry is permitted.</summary>
    public bool IsEditable
    {
        // Defaults to true, so typing a value is allowed unless a caller turns it off.
        get => (bool)GetValue(IsEditableProperty);
        set => SetValue(IsEditableProperty, value);
    }
}
