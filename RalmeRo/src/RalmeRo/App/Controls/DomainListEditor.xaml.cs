/*
 * A self-contained editor control builds its whole layout in code and edits a host-supplied
 * collection of domain strings in place. Text typed in the box goes through TryAdd on Enter or a
 * button click. Wildcard patterns are checked asynchronously, by the app service when there is one
 * and locally otherwise. Plain names are normalized. A valid result is added unless it is already
 * present or the list is at MaxItems. Every collection change, whether made here or by the host,
 * runs OnItems, which refreshes the empty line, the enabled state and the overlap hint; rows come
 * from RowElementFactory, and each row's remove button carries its value in Tag.
 */
using App.Theming;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Domains;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.ObjectModel;
using Windows.System;

namespace RalmeRo.App.Controls;

// One column of domain entries: a text box with an add button (Enter too), the error line, the
// help text, and a row per entry with a remove button. The host passes an ObservableCollection
// whose items are normalized domains (static domain or wildcard pattern).
// A placeholder-only box has no accessible name on its own, so the editor names its TextBox and
// add button in code. The input scope keeps spell checking and text prediction off.
public sealed class DomainListEditor : UserControl
{
    readonly TextBox _input;
    readonly Button _add;
    readonly TextBlock _invalid, _patternsHelp;
    // the overlap line under the box.
    readonly TextBlock _conflict;
    readonly TextBlock _help, _empty;
    readonly ItemsRepeater _rows;
    /// <summary>
    /// Null until the host sets Items; while null, TryAdd returns at once, IsFull is false and the
    /// empty line is shown.
    /// </summary>
    ObservableCollection<string>? _items;
    bool _checking;   // a wildcard pattern's check is in flight: no double-add

    // the wall past which no more entries are added.
    public int MaxItems { get; set; } = int.MaxValue;

    public DomainListEditor()
    {
        _input = new TextBox
        {
            PlaceholderText = Strings.Get(Resources2.ResourceKeys.Qu()),
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
            InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.Url) } },
            CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(_input, Strings.Get(Resources2.ResourceKeys.Qu()));
        // KeyDown handles Enter; TextChanged refreshes the add button and the overlap line on
        // every edit.
        _input.KeyDown += OnInputKeyDown;
        _input.TextChanged += OnInputTextChanged;

        // Starts disabled. It is turned on only by OnInputTextChanged, OnItems or TryAdd's finally
        // block, and each of them requires non-blank text and room below MaxItems.
        _add = new Button
        {
            IsEnabled = false,
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Stretch,
            Content = new FontIcon { Glyph = Resources2.ResourceKeys.eH(), FontSize = 16, Foreground = ThemePalette.MintDeep },
        };
        AutomationProperties.SetName(_add, Strings.Get(Resources2.ResourceKeys.Qu()));
        ToolTipService.SetToolTip(_add, Strings.Get(Resources2.ResourceKeys.Qu()));
        _add.Click += OnAddClick;

        // The star column gives the text box all remaining width; the auto column is sized to the
        // add button.
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(_input);
        Grid.SetColumn(_add, 1);
        row.Children.Add(_add);

        // Set by ShowError; only a successful validation in TryAdd hides it again, so editing the
        // text alone leaves an old error visible.
        _invalid = new TextBlock
        {
            Text = Strings.Get(Resources2.ResourceKeys.QV()),
            Foreground = ThemePalette.Danger,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };

        _conflict = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrushes.Warn,
            Visibility = Visibility.Collapsed,
        };

        // fixed guidance about wildcard patterns, shown always.
        _patternsHelp = new TextBlock
        {
            Text = Strings.Get(Resources2.ResourceKeys.Qv()),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Style = Application.Current.Resources.TryGetValue(Resources2.ResourceKeys.Ee(), out var patternsHelpStyle) ? (Style)patternsHelpStyle : null,
        };

        // Gets its text and visibility only when the Help setter runs.
        _help = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Style = Application.Current.Resources.TryGetValue(Resources2.ResourceKeys.Ee(), out var helpStyle) ? (Style)helpStyle : null,
        };

        _empty = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Style = Application.Current.Resources.TryGetValue(Resources2.ResourceKeys.Ee(), out var emptyStyle) ? (Style)emptyStyle : null,
            Margin = new Thickness(2, 4, 0, 0),
        };

        // Every row element is produced by CreateRow through RowElementFactory, fed by ItemsSource
        // in Rebind.
        _rows = new ItemsRepeater
        {
            Layout = new StackLayout { Spacing = 2 },
            ItemTemplate = new RowElementFactory(this),
        };

        // The order of these Add calls is the vertical order on screen: input row, error, overlap
        // hint, pattern help, help, empty text, then the entries.
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(row);
        stack.Children.Add(_invalid);
        stack.Children.Add(_conflict);
        stack.Children.Add(_patternsHelp);
        stack.Children.Add(_help);
        stack.Children.Add(_empty);
        stack.Children.Add(_rows);
        Content = stack;
    }

    // returns a hint when the typed domain overlaps an existing entry; it is shown in the warning
    // colour, invalid input in red.
    public Func<string, string?>? ConflictHint { get; set; }

    /// <summary>
    /// Full when Count reaches MaxItems: with MaxItems 3 and three entries, IsFull is true and no
    /// fourth entry is added.
    /// </summary>
    bool IsFull => _items != null && _items.Count >= MaxItems;

    /// <summary>
    /// Null or empty text collapses the line; a null value is replaced by a resource string before
    /// it is stored.
    /// </summary>
    public string Help
    {
        get => _help.Text;
        set
        {
            _help.Text = value ?? Resources2.ResourceKeys.Ew();
            _help.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public string? EmptyText { get; set; }

    /// <summary>
    /// Setting the same collection again returns early, so the handler is never attached twice; the
    /// old collection is detached so its changes no longer drive this control.
    /// </summary>
    public ObservableCollection<string>? Items
    {
        get => _items;
        set
        {
            if (ReferenceEquals(_items, value))
            {
                return;
            }
            if (_items != null)
            {
                _items.CollectionChanged -= OnItems;
            }
            _items = value;
            if (_items != null)
            {
                _items.CollectionChanged += OnItems;
            }
            Rebind();
        }
    }

    void OnInputKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Marked handled before adding so the key is not processed further by the text box.
        if (e.Key == VirtualKey.Enter)
        {
            e.Handled = true;
            TryAdd();
        }
    }

    // wildcard patterns are checked before they are added; while a check is in flight the add
    // button is disabled.
    async void TryAdd()
    {
        // Whitespace-only text is rejected. _checking matters because Enter reaches TryAdd through
        // KeyDown, not the button, so disabling the button alone would not stop a second add while
        // a check is awaited.
        if (_items == null || _input.Text.Trim().Length == 0 || IsFull || _checking)
        {
            return;
        }
        // Kept so the code can tell, after the await, whether the user has typed something new.
        var raw = _input.Text;
        string normalized;
        if (DomainEntries.IsPattern(raw))
        {
            _checking = true;
            _add.IsEnabled = false;
            DomainEntryCheck check;
            try
            {
                // Uses the app service's check when App.Current and its Service are both non-null,
                // otherwise the local check.
                check = App.Current?.Service is { } service
                    ? await service.CheckDomainEntryAsync(raw)
                    : DomainEntries.LocalCheck(raw);
            }
            finally
            {
                // Runs even when the check throws. The button state is recomputed from the current
                // text, which may have changed during the await.
                _checking = false;
                _add.IsEnabled = _input.Text.Trim().Length > 0 && !IsFull;
            }
            // No entry means the pattern was rejected: the service's error text is shown formatted
            // when present, otherwise a generic message.
            if (check.Entry is not { } entry)
            {
                ShowError(check.Error is { } error ? Strings.Format(Resources2.ResourceKeys.vt(), error) : Strings.Get(Resources2.ResourceKeys.vT()));
                return;
            }
            normalized = entry;
        }
        else if (AppSettings.NormalizeDomain(raw) is { } domain)
        {
            normalized = domain;
        }
        else
        {
            ShowError(Strings.Get(Resources2.ResourceKeys.QV()));
            return;
        }
        _invalid.Visibility = Visibility.Collapsed;
        // Rechecked because the collection may have been replaced, cleared or filled during the
        // await.
        if (_items == null || IsFull)
        {
            return;   // the checked pattern reached the wall while it was being checked
        }
        // A duplicate is skipped without an error, yet the input is still cleared below, as for a
        // new entry.
        if (!_items.Contains(normalized))
        {
            _items.Add(normalized);
        }
        // Clears the box only if it still holds the submitted text, so text typed during a pattern
        // check is kept.
        if (_input.Text == raw)
        {
            _input.Text = Resources2.ResourceKeys.Ew();
        }
    }

    void ShowError(string message)
    {
        _invalid.Text = message;
        _invalid.Visibility = Visibility.Visible;
    }

    // the input overlaps an existing entry: a normalized name only, no wildcard input.
    void UpdateConflict()
    {
        // The hint callback is called only for non-pattern text that normalizes. A null result
        // from the callback, or no callback at all, hides the line.
        var conflict = ConflictHint is { } hint && !DomainEntries.IsPattern(_input.Text)
            && AppSettings.NormalizeDomain(_input.Text) is { } domain ? hint(domain) : null;
        _conflict.Text = conflict ?? Resources2.ResourceKeys.Ew();
        _conflict.Visibility = conflict == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Runs for every change to the collection, including adds and removes made by the host, so the
    /// wall and the overlap hint stay current.
    /// </summary>
    void OnItems(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        UpdateEmpty();
        // At the wall the whole text box is disabled, not only the add button.
        _input.IsEnabled = !IsFull;
        _add.IsEnabled = _input.Text.Trim().Length > 0 && !IsFull && !_checking;
        UpdateConflict();
    }

    /// <summary>
    /// Called on every Items assignment, including null, which leaves the repeater with no source.
    /// </summary>
    void Rebind()
    {
        _rows.ItemsSource = _items;
        UpdateEmpty();
        _input.IsEnabled = !IsFull;
    }

    void UpdateEmpty()
    {
        var empty = _items == null || _items.Count == 0;
        // EmptyText is read on each call, so changing it takes effect only at the next collection
        // change or Items assignment.
        _empty.Text = string.IsNullOrEmpty(EmptyText) ? Strings.Get(Resources2.ResourceKeys.QW()) : EmptyText;
        _empty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Three columns: a fixed icon, the value (trimmed with an ellipsis and selectable), and a
    /// remove button. The value is stored in the button's Tag so OnRemoveClick knows which entry to
    /// drop.
    /// </summary>
    Grid CreateRow(string value)
    {
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(2, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new FontIcon { Glyph = Resources2.ResourceKeys.EC(), FontSize = 14, Foreground = ThemePalette.MintDeep, VerticalAlignment = VerticalAlignment.Center });

        var text = new TextBlock
        {
            Text = value,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsTextSelectionEnabled = true,
            Style = Application.Current.Resources.TryGetValue(Resources2.ResourceKeys.eD(), out var style) ? (Style)style : null,
        };
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var remove = new Button
        {
            Padding = new Thickness(8),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Content = new FontIcon { Glyph = Resources2.ResourceKeys.eo(), FontSize = 14, Foreground = ThemePalette.Danger },
            Tag = value,
        };
        // The label includes the value, so each remove button has a distinct accessible name and
        // tooltip.
        var label = Strings.Get(Resources2.ResourceKeys.Hx()) + Resources2.ResourceKeys.eR() + value;
        AutomationProperties.SetName(remove, label);
        ToolTipService.SetToolTip(remove, label);
        remove.Click += OnRemoveClick;
        Grid.SetColumn(remove, 2);
        grid.Children.Add(remove);

        return grid;
    }

    void OnInputTextChanged(object sender, TextChangedEventArgs e)
    {
        // the textbox only disables at the wall, so this is what keeps an empty input from adding.
        _add.IsEnabled = _input.Text.Trim().Length > 0 && !IsFull && !_checking;
        // The overlap line follows the text as it is typed, before any add is attempted.
        UpdateConflict();
    }

    void OnAddClick(object sender, RoutedEventArgs e) => TryAdd();

    void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        if (((Button)sender).Tag is string domain)
        {
            // Remove drops the first equal string, if any; rows update through the collection's
            // change event, not here.
            _items?.Remove(domain);
        }
    }

    sealed class RowElementFactory : IElementFactory
    {
        readonly DomainListEditor _owner;

        public RowElementFactory(DomainListEditor owner) => _owner = owner;

        public UIElement GetElement(ElementFactoryGetArgs args)
            => _owner.CreateRow(args.Data as string ?? Resources2.ResourceKeys.Ew());

        /// <summary>
        /// Nothing is done here, so a recycled row keeps its value and Tag.
        /// </summary>
        public void RecycleElement(ElementFactoryRecycleArgs args)
        {
        }
    }
}
