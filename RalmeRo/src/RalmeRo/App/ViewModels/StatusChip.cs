using App.Theming;
using RalmeRo.Contracts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace RalmeRo.App.ViewModels;

/// <summary>
/// One entry in the diagnostics status-chip row. Carries the selection
/// flag itself.
/// </summary>
public sealed class StatusChip : ObservableObject
{
    public StatusChip(FlowKind? kind) => Kind = kind;

    /// <summary>Null is the entry that accepts every flow.</summary>
    public FlowKind? Kind { get; }

    private string _label = "";
    public string Label
    {
        get => _label;
        set => SetProperty(ref _label, value);
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                // Both brushes are computed from the selection, so each change has to raise them.
                OnPropertyChanged(nameof(Background));
                OnPropertyChanged(nameof(Foreground));
            }
        }
    }

    /// <summary>Fixed Field wash or MintDeep, no per-kind hue.</summary>
    public Brush Background => IsSelected
        ? ThemePalette.MintDeep
        : (Brush)Application.Current.Resources["FieldBrush"];

    /// <summary>White on the mint fill.</summary>
    public Brush Foreground => IsSelected
        ? ThemePalette.White
        : (Brush)Application.Current.Resources["Ink600Brush"];

    /// <summary>
    /// Any kind not listed here, including ones added later, falls through to the error label.
    /// </summary>
    public string LabelKey => Kind switch
    {
        FlowKind.Desync => "diag_filter_clean",
        FlowKind.Direct => "diag_filter_direct",
        FlowKind.Blocked => "diag_filter_blocked",
        null => "diag_filter_all",
        _ => "diag_filter_error",
    };

    /// <summary>
    /// A null Kind accepts every flow; otherwise only flows whose computed kind matches are
    /// accepted.
    /// </summary>
    public bool Accepts(FlowRecord f) => Kind is not { } kind || FlowInfo.Kind(f) == kind;
}
