using Microsoft.UI;
using Windows.UI;

namespace RalmeRo.App.Controls;

public sealed partial class RouteFlowDiagram
{
	private readonly partial struct RouteColors
	{
		/// <summary>
		/// The diagram's palette for the theme. Uncoloured (off, no demo) the active wire and the
		/// packets are grey like the rest.
		/// </summary>
		public RouteColors(bool dark, bool colored)
		{
			Border = dark ? ColorHelper.FromArgb(255, 72, 76, 82) : ColorHelper.FromArgb(255, 208, 212, 217);
			Box = dark ? ColorHelper.FromArgb(255, 39, 41, 44) : Colors.White;
			Chip = dark ? ColorHelper.FromArgb(255, 50, 53, 57) : ColorHelper.FromArgb(255, 241, 243, 245);
			Color mint = dark ? global::App.Theming.ThemePalette.MintColor : global::App.Theming.ThemePalette.MintDeepColor;
			Color grey = dark ? ColorHelper.FromArgb(255, 128, 133, 140) : ColorHelper.FromArgb(255, 150, 155, 161);
			Active = colored ? mint : grey;
			Packet = colored ? mint : grey;
			// Grey packets on a grey wire get an edge in the box colour to stand apart from it.
			PacketEdge = colored ? null : Box;
			Lock = dark ? ColorHelper.FromArgb(255, 242, 193, 78) : ColorHelper.FromArgb(255, 183, 121, 31);
			Error = dark ? ColorHelper.FromArgb(255, 229, 140, 156) : global::App.Theming.ThemePalette.DangerColor;
			Warn = dark ? ColorHelper.FromArgb(255, 242, 176, 78) : ColorHelper.FromArgb(255, 154, 91, 0);
		}
	}
}
