/*
 * Builds and runs a modal dialog for adding or editing one host entry. A local Validate closure
 * reruns on every text change and keeps the notes, the conflict warning, the block button and the
 * primary button in step. Validate also records the last valid name and addresses, and the primary
 * click handler re-reads them before saving through the settings. The block button only sets a
 * flag and hides the dialog, and the move to the block list runs after ShowAsync returns.
 * CreateDialog and SetNoteText are also callable from outside this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using App.Theming;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Hosts;
using RalmeRo.App.Views;

namespace App.Native;

/// <summary>Add or edit dialog for one host entry: a name and its addresses, both checked as
/// you type. When the addresses say the entry should block instead, a button moves the name
/// to the block list.</summary>
internal static class HostDialogs
{
    public static async Task EditHostAsync(FrameworkElement anchor, HostEntry? existing)
    {
        // Returns without showing anything when the anchor has no XamlRoot or the app has no
        // settings. The captured settings object is then used by every closure below.
        if (anchor.XamlRoot is null || RalmeRo.App.App.Current?.Settings is not { } settings) return;

        // Looks the passed entry up again by name in the current settings list, so the edit works
        // on the stored instance. If that name is gone, the dialog falls back to adding a new
        // entry.
        existing = existing == null ? null : settings.Hosts.FirstOrDefault(item => item.Name == existing.Name);
        // Adding stops silently at 99 entries, while editing works at any count.
        if (existing == null && settings.Hosts.Count >= 99) return;
        // Holds every entry except the edited one, so CheckName never reports the entry's own name
        // as a duplicate. ReferenceEquals matches because existing came from this same list.
        var others = settings.Hosts.Where(item => !ReferenceEquals(item, existing)).ToList();

        var dialog = CreateDialog(anchor, Strings.Get(existing == null ? "Blocked_DialogNameTitle" : "Blocked_DialogHostTitle", null));
        dialog.PrimaryButtonText = Strings.Get("Button_Apply", null);
        dialog.CloseButtonText = Strings.Get(Resources2.ResourceKeys.EB(), null);
        // An empty secondary text hides that button, so the delete path only exists when editing.
        dialog.SecondaryButtonText = existing == null ? "" : Strings.Get(Resources2.ResourceKeys.eO(), null);
        // Starts disabled, and the Validate call at the end of setup decides the real state.
        dialog.IsPrimaryButtonEnabled = false;

        var name = CreateTextBox("Blocked_FieldHost", existing?.Name ?? "");
        var nameNote = PremiumUi.Text(Strings.Get(Resources2.ResourceKeys.Rg(), null), Resources2.ResourceKeys.Ee(), true);
        var ips = CreateTextBox("Blocked_FieldIps", existing == null ? "" : string.Join(" , ", existing.Ips));
        var ipsNote = PremiumUi.Text(Strings.Get(Resources2.ResourceKeys.RI(), null), Resources2.ResourceKeys.Ee(), true);
        var blockInstead = UiFactory.CreateIconTextButton(Strings.Get(Resources2.ResourceKeys.Rj(), null), Resources2.ResourceKeys.hJ());
        blockInstead.Visibility = Visibility.Collapsed;
        var conflict = HostRuleHelpers.CreateWarningText("");
        conflict.Visibility = Visibility.Collapsed;

        var nameTouched = existing != null;
        var ipsTouched = existing != null;
        // These are the last validated results, written only by Validate and read by the primary
        // click handler. A null name or an empty list means the current text cannot be saved.
        string? validName = null;
        IReadOnlyList<string> validIps = Array.Empty<string>();

        // Notes only show errors once a field was touched; an edit starts touched.
        void Validate()
        {
            var (normalized, problem) = HostsRules.CheckName(name.Text, others);
            // A problem becomes a message only once the field has been touched. A null error makes
            // SetNoteText show the hint instead.
            SetNoteText(nameNote, Resources2.ResourceKeys.Rg(), !nameTouched ? null : problem switch
            {
                NameProblem.Invalid => Strings.Get("Blocked_NameInvalid", null),
                NameProblem.Duplicate => Strings.Get("Blocked_NameAlready", null),
                _ => null,
            });

            var check = HostsRules.CheckIps(ips.Text);
            SetNoteText(ipsNote, Resources2.ResourceKeys.RI(), !ipsTouched ? null : check.Problem switch
            {
                IpProblem.Invalid => Strings.Format("Blocked_NotAnIp", new object[] { check.Value }),
                IpProblem.Block => Strings.Format("Blocked_BlocksIp", new object[] { check.Value }),
                _ => null,
            });

            blockInstead.Visibility = check.Problem == IpProblem.Block ? Visibility.Visible : Visibility.Collapsed;
            // Moving to the block list needs a domain that NormalizeDomain accepts, a name not
            // flagged Invalid, and a block list that is not full. A Duplicate name does not
            // disable the button.
            blockInstead.IsEnabled = AppSettings.NormalizeDomain(name.Text) != null && problem != NameProblem.Invalid && !settings.BlockListFull;

            var conflictText = normalized != null && problem != NameProblem.Invalid
                ? HostRuleHelpers.ConflictDescription(RuleList.Hosts, normalized, existing?.Name)
                : null;
            conflict.Text = conflictText ?? "";
            conflict.Visibility = conflictText == null ? Visibility.Collapsed : Visibility.Visible;

            validName = problem == NameProblem.None ? normalized : null;
            // Any address problem, including Block, empties the list. This keeps Apply disabled
            // while the block button is offered.
            validIps = check.Problem != IpProblem.None ? Array.Empty<string>() : check.Ips;
            // For example, a valid new name with text that CheckIps flags as Block gives zero
            // addresses, so Apply stays off.
            dialog.IsPrimaryButtonEnabled = validName != null && validIps.Count > 0;
        }

        void OnNameChanged(object sender, TextChangedEventArgs args)
        {
            nameTouched = true;
            Validate();
        }

        void OnIpsChanged(object sender, TextChangedEventArgs args)
        {
            ipsTouched = true;
            Validate();
        }

        // The handlers are attached after the boxes get their initial text, so prefilling does not
        // mark a field as touched.
        name.TextChanged += OnNameChanged;
        ips.TextChanged += OnIpsChanged;

        var blocked = false;
        void OnBlockClicked(object sender, RoutedEventArgs args)
        {
            blocked = true;
            // Hide closes the dialog without raising the primary or secondary click handlers, so
            // nothing is saved or deleted here. The flag is read after ShowAsync.
            dialog.Hide();
        }
        blockInstead.Click += OnBlockClicked;

        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(CreateLabel("Blocked_FieldHost"));
        stack.Children.Add(name);
        stack.Children.Add(nameNote);
        var ipsLabel = CreateLabel("Blocked_FieldIps");
        ipsLabel.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(ipsLabel);
        stack.Children.Add(ips);
        stack.Children.Add(ipsNote);
        stack.Children.Add(blockInstead);
        conflict.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(conflict);
        dialog.Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Runs once before the dialog shows, so the notes, the button states and the warning match
        // the prefilled text.
        Validate();

        void OnPrimaryClicked(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Revalidates on click instead of trusting the enabled state. Cancelling the click
            // keeps the dialog open.
            Validate();
            if (validName == null || validIps.Count == 0)
            {
                args.Cancel = true;
                return;
            }
            // Passes the old name, or null when adding. Enabled carries over from the edited entry
            // and defaults to true for a new one.
            settings.SaveHost(existing?.Name, new HostEntry { Name = validName, Ips = validIps.ToList(), Enabled = existing?.Enabled ?? true });
        }

        void OnSecondaryClicked(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            if (existing != null) settings.DeleteHost(existing.Name);
        }

        void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs args) => name.Focus(FocusState.Programmatic);

        dialog.PrimaryButtonClick += OnPrimaryClicked;
        dialog.SecondaryButtonClick += OnSecondaryClicked;
        dialog.Opened += OnOpened;

        await dialog.ShowAsync();

        // The block button closes the dialog; the name then leaves the hosts and joins the block list.
        if (blocked && AppSettings.NormalizeDomain(name.Text) is { } domain)
        {
            if (existing != null) settings.DeleteHost(existing.Name);
            // Skips the add when the domain is already listed or the list is full. The host entry
            // has been removed in either case.
            if (!settings.BlockList.Contains(domain) && !settings.BlockListFull) settings.BlockList.Add(domain);
        }
    }

    public static ContentDialog CreateDialog(FrameworkElement anchor, string title)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = anchor.XamlRoot,
            RequestedTheme = anchor.ActualTheme,
            FlowDirection = AppLanguage.FlowDirection,
            Title = title,
            DefaultButton = ContentDialogButton.Primary,
        };
        // Sets the dialog's MaxDialogWidth resource to 480 as a double.
        dialog.Resources["MaxDialogWidth"] = 480d;
        // Each brush is set under the plain key and under the two suffixed keys, so all three
        // variants get the same brushes.
        foreach (var level in new[] { "", Resources2.ResourceKeys.EX(), Resources2.ResourceKeys.Ex() })
        {
            dialog.Resources["ContentDialogBackground" + level] = PremiumUi.Brush(Resources2.ResourceKeys.dy());
            dialog.Resources["ContentDialogTitleForeground" + level] = PremiumUi.Brush(Resources2.ResourceKeys.EZ());
            dialog.Resources["ContentDialogBorderBrush" + level] = PremiumUi.Brush(Resources2.ResourceKeys.dy());
        }
        return dialog;
    }

    static TextBox CreateTextBox(string label, string text)
    {
        var box = new TextBox
        {
            Style = UiFactory.LoadStyle(Resources2.ResourceKeys.eA()),
            Text = text,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
            FlowDirection = FlowDirection.LeftToRight,
        };
        // The label key also names the box for screen readers, because the visible label is a
        // separate TextBlock.
        AutomationProperties.SetName(box, Strings.Get(label, null));
        return box;
    }

    static TextBlock CreateLabel(string label)
    {
        var head = PremiumUi.Text(Strings.Get(label, null), 13, true);
        head.FontWeight = FontWeights.SemiBold;
        return head;
    }

    /// <summary>Shows the error when there is one, otherwise the field's hint.</summary>
    internal static void SetNoteText(TextBlock note, string hintKey, string? error)
    {
        note.Text = error ?? Strings.Get(hintKey, null);
        // The foreground switches between two brushes depending on whether an error is shown.
        note.Foreground = PremiumUi.Brush(error == null ? Resources2.ResourceKeys.ea() : Resources2.ResourceKeys.dZ());
    }
}
