/*
 * Page that edits either the allow list or the block list, chosen by the navigation parameter.
 * Each time the page is navigated to, the column is cleared and rebuilt with a header, an editor
 * bound to the live settings list inside a border and, for the block list only, an extra icon row.
 * On leaving, every editor found inside a border is unbound.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using RalmeRo.App.Controls;
using RalmeRo.App.Services;
using RalmeRo.App.Services.Hosts;
using App.Theming;

namespace RalmeRo.App.Views;

/// <summary>Full screen to manage an allow/block list (own page, so the list can grow).</summary>
public sealed partial class DomainListPage : Page
{
    public DomainListPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any parameter that is not a RuleList, or is RuleList.Hosts, falls back to Block. For
        // example, Allow stays Allow, while Hosts or null becomes Block.
        var list = e.Parameter is RuleList rl && rl != RuleList.Hosts ? rl : RuleList.Block;
        var settings = App.Current?.Settings;
        // Clearing first keeps a repeat navigation from stacking a second header and editor.
        Column.Children.Clear();
        Column.Children.Add(HostRuleHelpers.CreateListHeader(list, null));
        // Without settings, only the header is shown.
        if (settings is null) return;
        var editor = new DomainListEditor();
        if (list == RuleList.Allow)
        {
            editor.Help = Strings.Get(Resources2.ResourceKeys.En());
            editor.EmptyText = Strings.Get(Resources2.ResourceKeys.EO());
            editor.Items = settings.AllowList;
        }
        else
        {
            editor.Help = Strings.Get(Resources2.ResourceKeys.Eo());
            // Only the block list is capped; the allow list keeps the editor's own limit.
            editor.MaxItems = 10000;
            editor.Items = settings.BlockList;
        }
        editor.ConflictHint = value =>
            HostRuleHelpers.ConflictDescription(list, value, null);
        Column.Children.Add(UiFactory.WrapInBorder(editor)); // the editor card holds the list
        if (list == RuleList.Block)
            Column.Children.Add(HostRuleHelpers.CreateIconTextRow(Resources2.ResourceKeys.EP(), Strings.Get(Resources2.ResourceKeys.Ep())));
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // the editors bind to the live lists; clear them so they detach from this page upon leaving
        foreach (var editor in Column.Children.OfType<Border>().Select(b => b.Child).OfType<DomainListEditor>())
            editor.Items = null;
    }
}
