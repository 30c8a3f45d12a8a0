/*
 * Builds one status line in code: a dot, a label, a right-aligned value and an optional note, laid
 * out in a grid of two rows and three columns. Four dependency properties hold the state, and each
 * one uses the same change callback, which calls Update to copy all four into the child elements.
 * The constructor also calls Update once, so the default values show before anything else is set.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace RalmeRo.App.Controls;

/// <summary>
/// One line of the Home page's status card: a dot lit while the row is active, the label, its value
/// on the far side, and a note under them when there is one.
/// </summary>
public sealed class StatusRow : UserControl
{
    /// <summary>
    /// The defaults must match the declared types, an empty string for the text properties and
    /// false for IsActive, because the getters cast GetValue straight back.
    /// </summary>
    public static readonly DependencyProperty LabelProperty = Register(nameof(Label), typeof(string), "");
    public static readonly DependencyProperty ValueProperty = Register(nameof(Value), typeof(string), "");
    public static readonly DependencyProperty NoteProperty = Register(nameof(Note), typeof(string), "");
    public static readonly DependencyProperty IsActiveProperty = Register(nameof(IsActive), typeof(bool), false);

    private readonly Ellipse _dot = new() { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _label = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _value = new() { FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _note = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };

    public StatusRow()
    {
        var grid = new Grid { ColumnSpacing = 10, RowSpacing = 2 };
        // The dot column sizes to its content, the star column gives the label the spare width so
        // it wraps there, and the last column keeps the value at the far edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(_dot);
        Grid.SetColumn(_label, 1);
        grid.Children.Add(_label);
        Grid.SetColumn(_value, 2);
        grid.Children.Add(_value);
        // The note sits on the second row, starts under the label and spans the value column, so
        // it is never indented under the dot.
        Grid.SetRow(_note, 1);
        Grid.SetColumn(_note, 1);
        Grid.SetColumnSpan(_note, 2);
        grid.Children.Add(_note);
        _note.Foreground = (Brush)Application.Current.Resources["SecondaryForegroundBrush"];
        Content = grid;
        Update();
    }

    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public string Note { get => (string)GetValue(NoteProperty); set => SetValue(NoteProperty, value); }
    public bool IsActive { get => (bool)GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }

    /// <summary>
    /// The callback does not check which property changed; it runs Update for the whole row.
    /// </summary>
    private static DependencyProperty Register(string name, System.Type type, object fallback) =>
        DependencyProperty.Register(name, type, typeof(StatusRow), new PropertyMetadata(fallback, (d, _) => ((StatusRow)d).Update()));

    private void Update()
    {
        // The null fallbacks cover a null set through SetValue or a binding, which the defaults
        // alone do not stop.
        _label.Text = Label ?? "";
        _value.Text = Value ?? "";
        _note.Text = Note ?? "";
        // An empty note takes no line.
        _note.Visibility = string.IsNullOrEmpty(Note) ? Visibility.Collapsed : Visibility.Visible;
        // The brush is read from the application resources again on each update.
        _dot.Fill = (Brush)Application.Current.Resources[IsActive ? "AccentBrush" : "ControlStrongFillColorDisabledBrush"];
    }
}
