using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace RalmeRo.App.Controls;

/// <summary>
/// One of the illustrations installed with the app, by name (Assets/Graphics/&lt;name&gt;.png). A
/// zoomable one, the default, can be zoomed within its frame.
/// </summary>
public sealed class GraphicView : UserControl
{
    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private readonly ScrollViewer _frame = new() { ZoomMode = ZoomMode.Enabled };
    private string _graphic = "";

    public GraphicView()
    {
        // The picture is only illustration; the text beside it carries the meaning.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAccessibilityView(_image, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        _frame.Content = _image;
        Content = _frame;
    }

    public string Graphic
    {
        get => _graphic;
        set
        {
            _graphic = value;
            _image.Source = new BitmapImage(new System.Uri(AppIdentity.PackageRootUri + "Assets/Graphics/" + value + ".png"));
        }
    }

    public bool Zoomable
    {
        get => _frame.ZoomMode == ZoomMode.Enabled;
        set => _frame.ZoomMode = value ? ZoomMode.Enabled : ZoomMode.Disabled;
    }
}
