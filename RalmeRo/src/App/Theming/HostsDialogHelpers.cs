/*
 * Builds the Hosts card's two-item menu and the dialog it leads to, where hosts text from the
 * clipboard or a picked file is parsed into an import plan and applied to the running settings.
 * Both menu paths end in EditAsync: paste opens it editable with a text box, and load opens it
 * read-only. EditAsync reparses through a local Parse closure that rebuilds the summary rows and
 * keeps a shared plan variable current, and the primary button applies that plan. ExportHostsAsync
 * goes the other way, writing the stored rules out through a save picker. The listed clipboard,
 * picker and file exceptions become empty hosts text, an early return or a false result.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using App.Native;
using RalmeRo.App;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Hosts;
using RalmeRo.App.Views;

namespace App.Theming;

/// <summary>
/// Local hosts editor: paste or load a hosts file, check the read-back
/// table, and pour it into the settings.
/// </summary>
internal static class HostsDialogHelpers
{
    /// <summary>
    /// 32 shifted left by 20 is 32 × 1,048,576 = 33,554,432 bytes (32 MiB); LoadAsync checks the
    /// file's length against it before reading any bytes.
    /// </summary>
    private const long MaxFileBytes = 32L << 20;

    /// <summary>The menu standing at the top of the Hosts card: load from a file or paste from the clipboard.</summary>
    public static MenuFlyout CreateContextMenu(FrameworkElement anchor)
    {
        // The anchor is captured by both click handlers so the dialog later opens on the anchor's
        // XamlRoot.
        MenuFlyout menu = new();

        MenuFlyoutItem loadItem = new()
        {
            Text = Strings.Get("CodeLoad"),
            Icon = new FontIcon { Glyph = HostsEditorNames.OpenLocal },
        };
        // Each click starts a fresh picker-and-dialog run; nothing is carried over between clicks.
        loadItem.Click += async (_, _) => await LoadAsync(anchor);

        MenuFlyoutItem pasteItem = new()
        {
            Text = Strings.Get("CodeOpenEdit"),
            Icon = new FontIcon { Glyph = HostsEditorNames.Edit },
        };
        pasteItem.Click += async (_, _) => await PasteAsync(anchor);

        menu.Items.Add(loadItem);
        menu.Items.Add(pasteItem);
        return menu;
    }

    /// <summary>Open the editor with what is on the clipboard.</summary>
    private static async Task PasteAsync(FrameworkElement anchor)
    {
        string text;
        try
        {
            DataPackageView view = Clipboard.GetContent();
            // When the clipboard holds no text format, the editor still opens, starting from the
            // empty hosts text.
            text = view.Contains(StandardDataFormats.Text) ? await view.GetTextAsync() : HostsEditorNames.EmptyHosts;
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException)
        {
            // Clipboard is busy elsewhere: open the editor rather than fail.
            text = HostsEditorNames.EmptyHosts;
        }
        // Pasted text opens in edit mode so the user can correct it before importing.
        await EditAsync(anchor, text, editable: true);
    }

    /// <summary>Open a hosts file in the viewer.</summary>
    private static async Task LoadAsync(FrameworkElement anchor)
    {
        FileOpenPicker picker = new() { SuggestedStartLocation = PickerLocationId.Downloads };
        picker.FileTypeFilter.Add(HostsEditorNames.AnyFileType);
        // A desktop picker has to be tied to a window handle; when there is no current app
        // instance the handle passed is 0.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, RalmeRo.App.App.Current?.WindowHandle ?? 0);

        StorageFile? file;
        try { file = await picker.PickSingleFileAsync(); }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException) { return; }
        // A null file means the picker was dismissed, so no dialog opens.
        if (file is null) return;

        string text;
        try
        {
            // A hosts file is a few MB at the outside; refuse anything larger
            // than that rather than read an arbitrary file into memory.
            if (new FileInfo(file.Path).Length > MaxFileBytes)
                text = HostsEditorNames.EmptyHosts;
            else
                text = HostsRules.Decode(await File.ReadAllBytesAsync(file.Path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            text = HostsEditorNames.EmptyHosts;
        }
        // Loaded files open view-only: the parsed table can be imported, but the text itself
        // cannot be changed.
        await EditAsync(anchor, text, editable: false);
    }

    /// <summary>Save the current table out as a hosts file.</summary>
    public static async Task<bool> ExportHostsAsync()
    {
        AppSettings? settings = RalmeRo.App.App.Current?.Settings;
        // The property pattern rejects both a null list and an empty one, so the picker is never
        // shown when there is nothing to export.
        if (settings is null || settings.Hosts is not { Count: > 0 } rules) return false;

        FileSavePicker picker = new()
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = HostsEditorNames.HostsFileName,
        };
        picker.FileTypeChoices.Add(HostsEditorNames.HostsFileType, [ HostsEditorNames.NoExtension ]);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, RalmeRo.App.App.Current?.WindowHandle ?? 0);

        try
        {
            StorageFile? file = await picker.PickSaveFileAsync();
            if (file is null) return false;
            // The header constant is passed to Export together with the rules; a dismissed picker
            // or a listed failure returns false, so the caller can tell that no file was written.
            await FileIO.WriteTextAsync(file, HostsRules.Export(rules, HostsEditorNames.HostsFileHeader));
            return true;
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Paste or accept typed text and pour whatever reads back as hosts rules
    /// into the running table. <paramref name="editable"/> false is the view
    /// mode opened from a file: the same read-back table without a text area.
    /// </summary>
    private static async Task EditAsync(FrameworkElement anchor, string text, bool editable)
    {
        // Without a XamlRoot the anchor is not in a live visual tree and a ContentDialog cannot be
        // shown, so the call just ends.
        if (anchor.XamlRoot == null) return;

        AppSettings? settings = RalmeRo.App.App.Current?.Settings;
        if (settings == null) return;

        ContentDialog dialog = HostDialogs.CreateDialog(anchor, Strings.Get(editable ? "CodeOpenEdit" : "CodeViewHosts"));
        dialog.PrimaryButtonText = Strings.Get("CodeCreate");
        dialog.CloseButtonText = Strings.Get("CodeClose");

        StackPanel summary = new() { Spacing = 8 };
        // Shared by Parse and the primary-button handler; after the first parse it holds the
        // result of the most recent one.
        HostsImportPlan? plan = null;
        void Parse(string text)
        {
            // The plan is worked out against the current rules and block list on every call, so
            // its counts follow the settings as they stand; the parameter shadows the outer text.
            plan = HostsRules.Plan(HostsRules.ParseHostsFile(text), settings.Hosts, settings.BlockList);

            // Rows are rebuilt from scratch on each parse rather than updated in place.
            summary.Children.Clear();
            if (plan.IsEmpty)
            {
                summary.Children.Add(Row(HostsEditorNames.Info, Strings.Get("CodeNothingToImport"), ImportSummaryStyle.Yellow));
            }
            else
            {
                if (plan.Added > 0)
                    summary.Children.Add(Row(HostsEditorNames.Check, Strings.Format("CodeHostsAdded", plan.Added), ImportSummaryStyle.Green));
                if (plan.Blocked > 0)
                    summary.Children.Add(Row(HostsEditorNames.Block, Strings.Format("CodeHostsBlocked", plan.Blocked), ImportSummaryStyle.Red));
                if (plan.Over > 0)
                    summary.Children.Add(HostRuleHelpers.CreateWarningText(Strings.Format("CodeHostsOver", 99, plan.Over)));
                if (plan.BlockOver > 0)
                    summary.Children.Add(HostRuleHelpers.CreateWarningText(Strings.Format("CodeBlockListOver", 10000, plan.BlockOver)));
            }
            // The skipped row sits outside the else, so it can appear together with the
            // nothing-to-import notice.
            if (plan.Skipped > 0)
                summary.Children.Add(Row(HostsEditorNames.Skip, Strings.Format("CodeHostsSkipped", plan.Skipped), ImportSummaryStyle.Yellow));

            // Turning the primary button off for an empty plan keeps an empty import from being
            // confirmed; the click handler checks again.
            dialog.IsPrimaryButtonEnabled = !plan.IsEmpty;
        }

        StackPanel panel = new() { Spacing = 12 };

        if (editable)
        {
            TextBox box = new()
            {
                Style = UiFactory.LoadStyle(HostsEditorNames.FieldMulti),
                AcceptsReturn = true,
                TextWrapping = TextWrapping.NoWrap,
                FontFamily = new FontFamily(Fonts.Mono),
                FontSize = 13,
                MinHeight = 160,
                MaxHeight = 260,
                IsSpellCheckEnabled = false,
                IsTextPredictionEnabled = false,
                // A hostname is read left to right even when the user's UI
                // language is Arabic: RTL shows it backwards.
                FlowDirection = FlowDirection.LeftToRight,
                Text = text,
                PlaceholderText = HostsEditorNames.HostsPlaceholder,
            };
            ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Auto);
            ScrollViewer.SetHorizontalScrollBarVisibility(box, ScrollBarVisibility.Auto);
            AutomationProperties.SetName(box, Strings.Get("CodeOpenEdit"));
            // Every change reparses the whole text and redraws the summary.
            box.TextChanged += (_, _) => Parse(box.Text);
            panel.Children.Add(box);
            // Focus is set on Opened because the box cannot take focus until the dialog is in the
            // visual tree.
            dialog.Opened += (_, _) => box.Focus(FocusState.Programmatic);
        }

        panel.Children.Add(summary);

        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // This first call fills the summary and sets the button state before the dialog shows; in
        // view mode it is the only parse.
        Parse(text);

        dialog.PrimaryButtonClick += (_, _) =>
        {
            if (plan is null || plan.IsEmpty) return;
            // Applies whatever plan the last Parse produced, which matches the text shown when the
            // button is clicked.
            settings.ApplyHostsImport(plan);
            Analytics.HostsImport(plan.Added, plan.Blocked, plan.Skipped);
        };

        // Completes once the dialog closes; by then any import has already run inside the click
        // handler.
        await dialog.ShowAsync();
    }

    /// <summary>One icon-plus-phrase row of the table under the editor.</summary>
    private static Grid Row(string glyph, string text, string color)
    {
        Grid grid = new() { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star column takes the remaining width, so the phrase rather than the icon takes up
        // the spare space.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Top alignment with a 2-pixel top margin keeps the icon level with the first line of the
        // label when the phrase runs to more lines.
        FontIcon icon = new() { Glyph = glyph, FontSize = 16, Foreground = PremiumUi.Brush(color), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) };
        grid.Children.Add(icon);

        TextBlock label = PremiumUi.Text(text, ImportSummaryStyle.TextXS, true);
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        return grid;
    }
}
