using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RalmeRo.App.Controls;

/// <summary>
/// Stack panel that claims the full finite width it is offered, so its rows
/// stretch across the page.
/// </summary>
public class PageColumn : StackPanel
{
    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
    {
        // The base measure still runs so the children are measured; only the width is replaced.
        var desired = base.MeasureOverride(availableSize);

        // Inside horizontal scrollers the supplied width is infinite; the
        // desired size is used there instead.
        return double.IsInfinity(availableSize.Width)
            ? desired
            : new Windows.Foundation.Size(availableSize.Width, desired.Height);
    }
}
