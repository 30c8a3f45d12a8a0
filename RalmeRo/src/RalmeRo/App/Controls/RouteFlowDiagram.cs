// RouteFlowDiagram, RalmeRo 0.6.2.0

using RalmeRo.App.Services;
using RalmeRo.App.Services.Live;
using RalmeRo.App.Services.Routing;
using RalmeRo.App.ViewModels;
using RalmeRo.Contracts;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace RalmeRo.App.Controls;

public sealed partial class RouteFlowDiagram : UserControl
{
	private readonly partial struct RouteColors
	{
		public Color Border { get; }
		public Color Box { get; }
		public Color Chip { get; }
		public Color Active { get; }
		public Color Packet { get; }
		public Color? PacketEdge { get; }
		public Color Lock { get; }
		public Color Error { get; }
		public Color Warn { get; }
	}

	/// <summary>
	/// Layers are added in the constructor in the order wires, boxes, overlay, bubbles, demo tag,
	/// so each later canvas draws over the earlier ones. The fixed height matches the sum of the
	/// layout constants below, which the RoutePath coordinates also assume.
	/// </summary>
	private readonly Grid _stage = new Grid { Height = TotalH };

	/// <summary>
	/// Not hit-testable, so the lines never take pointer input.
	/// </summary>
	private readonly Canvas _wires = new Canvas { IsHitTestVisible = false };

	private readonly StackPanel _boxes = new StackPanel();

	/// <summary>
	/// Packets, alert segments and inspection marks are drawn here over the boxes. Hit testing is
	/// off so clicks reach the boxes underneath.
	/// </summary>
	private readonly Canvas _overlay = new Canvas { IsHitTestVisible = false };

	/// <summary>
	/// Stays hit-testable because it holds the clickable alert buttons.
	/// </summary>
	private readonly Canvas _bubbles = new Canvas();

	private readonly TextBlock _caption;

	private readonly TextBlock _hint;

	private readonly TextBlock _counts;

	private readonly TextBlock _lastIssueText = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxLines = 2, FontSize = 12.0 };

	/// <summary>
	/// Shown by Render only while the service is on and animations are off. Clicking it opens the
	/// dialog for the tracker's current last issue.
	/// </summary>
	private readonly Button _lastIssue;

	private readonly Border _demoTag;

	/// <summary>
	/// Created on the first Loaded and kept across unloads. OnLoaded resets its interval and
	/// handler each time.
	/// </summary>
	private DispatcherQueueTimer? _timer;

	/// <summary>
	/// Replaced on every load and whenever On flips. PollAsync compares its captured tracker with
	/// this field and drops results that arrive after a replacement.
	/// </summary>
	private LiveFlowTracker _tracker = new LiveFlowTracker(animate: true);

	private bool _animate = true;

	/// <summary>
	/// Starts true. UpdateDemo recomputes it on every tick from the service state and the tracker's
	/// recent traffic.
	/// </summary>
	private bool _demo = true;

	/// <summary>
	/// Lane index 0–2 that the demo cycle currently shows.
	/// </summary>
	private int _demoLane;

	/// <summary>
	/// Time origin of the demo cycle. The lane and the demo packet positions are derived from the
	/// time elapsed since this instant.
	/// </summary>
	private long _demoStart = LiveFlowTracker.NowMs();

	/// <summary>
	/// Millisecond timestamp of the earliest next poll. Setting it to 0 makes the next tick poll at
	/// once.
	/// </summary>
	private long _nextPoll;

	private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1L);

	/// <summary>
	/// True while a PollAsync call is in flight. OnTick checks it so polls never overlap.
	/// </summary>
	private bool _reading;

	private bool _lastOn;

	/// <summary>
	/// Half of long.MinValue keeps now - _announcedAt from overflowing, unlike long.MinValue
	/// itself. The first alert therefore always clears the 5000 ms gap in Announce.
	/// </summary>
	private long _announcedAt = long.MinValue / 2;

	/// <summary>
	/// Guards ShowAlertAsync so only one alert dialog is opened at a time.
	/// </summary>
	private bool _dialogOpen;

	/// <summary>
	/// Last key that Render built the boxes and wires for. A new key, or a forced render, triggers
	/// a rebuild.
	/// </summary>
	private string _boxesKey = Resources2.ResourceKeys.Ew();

	/// <summary>
	/// Last key that DrawBubbles built its buttons for.
	/// </summary>
	private string _bubblesKey = Resources2.ResourceKeys.Ew();

	/// <summary>
	/// Vertical layout, top to bottom: pill 40, gap 22, central box 106, gap 30, lane row 86, gap
	/// 30, pill 40. The running totals 40, 62, 168, 198, 284 and 314 reappear as Y coordinates in
	/// RoutePath and BubblePoint.
	/// </summary>
	private const double PillH = 40.0;

	private const double Gap1 = 22.0;

	private const double GtH = 106.0;

	private const double Gap2 = 30.0;

	private const double LaneH = 86.0;

	private const double Gap3 = 30.0;

	/// <summary>
	/// Column spacing of the lane grid. The same value is used in the lane centre formula in
	/// RoutePath and BubblePoint so wires line up with the boxes.
	/// </summary>
	private const double LaneGap = 8.0;

	/// <summary>
	/// Equals 40 + 22 + 106 + 30 + 86 + 30 + 40. Change it together with the constants above.
	/// </summary>
	private const double TotalH = 354.0;

	/// <summary>
	/// Minimum spacing between two screen-reader notifications raised by Announce.
	/// </summary>
	private const long AnnounceGapMs = 5000L;

	/// <summary>
	/// Indexed by lane 0–2, like Captions, LaneTitles and LaneSubs.
	/// </summary>
	private static readonly string[] LaneGlyphs = new string[3]
	{
		Resources2.ResourceKeys.HV(),
		Resources2.ResourceKeys.El(),
		Resources2.ResourceKeys.qX()
	};

	private static bool On => App.Current?.Home?.IsOn == true;

	private static ProxyProfile? Route => App.Current?.Routing?.InEffect;

	/// <summary>
	/// Maps the route in effect to a lane index: 0 when there is no route, 1 for a non-tunnel
	/// profile, 2 for a tunnel.
	/// </summary>
	private static int RouteLane
	{
		get
		{
			ProxyProfile? route = RouteFlowDiagram.Route;
			if (route == null)
			{
				return 0;
			}
			if (!route.IsTunnel)
			{
				return 1;
			}
			return 2;
		}
	}

	/// <summary>
	/// With no route in effect this reports true. A route must both have the capability and have it
	/// enabled.
	/// </summary>
	private static bool RouteDpi
	{
		get
		{
			ProxyProfile? route = RouteFlowDiagram.Route;
			if (route != null)
			{
				return route.HasDpi && route.DpiEnabled;
			}
			return true;
		}
	}

	private static bool RouteEncrypted
	{
		get
		{
			ProxyProfile? route = RouteFlowDiagram.Route;
			if (route != null)
			{
				return route.IsEncrypted;
			}
			return false;
		}
	}

	/// <summary>
	/// The lane the diagram highlights: the demo lane while the demo runs, otherwise the real route
	/// lane. ShownDpi and ShownLock below follow the same switch.
	/// </summary>
	private int ShownLane
	{
		get
		{
			if (!_demo)
			{
				return RouteFlowDiagram.RouteLane;
			}
			return _demoLane;
		}
	}

	private bool ShownDpi
	{
		get
		{
			if (!_demo)
			{
				return RouteFlowDiagram.RouteDpi;
			}
			return DemoCycle.Split(_demoLane);
		}
	}

	private bool ShownLock
	{
		get
		{
			if (!_demo)
			{
				return RouteFlowDiagram.RouteEncrypted;
			}
			return DemoCycle.Lock(_demoLane);
		}
	}

	/// <summary>
	/// When the service is on, the diagram is always in colour. When it is off, it is coloured only
	/// while the demo plays, and greyed otherwise.
	/// </summary>
	private bool Colored
	{
		get
		{
			if (!On)
			{
				return _demo;
			}
			return true;
		}
	}

	/// <summary>
	/// Built anew on each access, so the current localized strings are read. Indexed by _demoLane.
	/// </summary>
	private static string[] Captions => new string[3]
	{
		Strings.Get(Resources2.ResourceKeys.ql(), null),
		Strings.Get(Resources2.ResourceKeys.qM(), null),
		Strings.Get(Resources2.ResourceKeys.qm(), null)
	};

	private static string[] LaneTitles => new string[3]
	{
		Strings.Get(Resources2.ResourceKeys.Hd(), null),
		Strings.Get(Resources2.ResourceKeys.Ho(), null),
		Strings.Get(Resources2.ResourceKeys.Hr(), null)
	};

	private static string[] LaneSubs => new string[3]
	{
		Strings.Get(Resources2.ResourceKeys.qN(), null),
		Strings.Get(Resources2.ResourceKeys.qn(), null),
		Strings.Get(Resources2.ResourceKeys.qO(), null)
	};

	public RouteFlowDiagram()
	{
		// Forces left-to-right layout so the x coordinates computed by RoutePath and BubblePoint,
		// which grow to the right, match the lane grid under any UI language direction.
		base.FlowDirection = FlowDirection.LeftToRight;
		this._demoTag = new Border { Padding = new Thickness(8.0, 2.0, 8.0, 2.0), CornerRadius = new CornerRadius(10.0), BorderThickness = new Thickness(1.0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
		this._demoTag.Child = new TextBlock { Text = Strings.Get(Resources2.ResourceKeys.qK(), null), FontSize = 11.0, FontWeight = FontWeights.Bold };
		// Hidden from the automation tree because DescribeRoute already adds the demo text to the
		// stage's accessible name.
		AutomationProperties.SetAccessibilityView(this._demoTag, AccessibilityView.Raw);
		this._stage.Children.Add(this._wires);
		this._stage.Children.Add(this._boxes);
		this._stage.Children.Add(this._overlay);
		this._stage.Children.Add(this._bubbles);
		this._stage.Children.Add(this._demoTag);
		// Geometry depends on the stage width, so every size change forces a full rebuild.
		this._stage.SizeChanged += OnStageSizeChanged;
		this._caption = new TextBlock { TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxLines = 2, MinHeight = PillH, FontSize = 14.0 };
		// Also left out of the automation tree. DescribeRoute includes all the captions in the
		// stage name instead.
		AutomationProperties.SetAccessibilityView(this._caption, AccessibilityView.Raw);
		this._hint = HintText(Strings.Get(Resources2.ResourceKeys.qk(), null));
		// Its text is filled in by Render whenever traffic counts are shown.
		this._counts = HintText(Resources2.ResourceKeys.Ew());
		this._lastIssue = new Button { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0.0), HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(4.0), Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4.0, Children = { new FontIcon
		{
			Glyph = Resources2.ResourceKeys.EP(),
			FontSize = 12.0
		},
		this._lastIssueText } } };
		AutomationProperties.SetHelpText(this._lastIssue, Strings.Get(Resources2.ResourceKeys.qL(), null));
		this._lastIssue.Click += OnLastIssueClick;
		StackPanel content = new StackPanel { Spacing = 8.0, MaxWidth = 520.0, HorizontalAlignment = HorizontalAlignment.Stretch };
		content.Children.Add(this._stage);
		content.Children.Add(this._caption);
		content.Children.Add(this._hint);
		content.Children.Add(this._counts);
		content.Children.Add(this._lastIssue);
		this.Content = content;
		// Loaded and Unloaded can fire several times over the control's life. OnLoaded resets all
		// live state each time.
		this.Loaded += OnLoaded;
		this.Unloaded += OnUnloaded;
		this.ActualThemeChanged += OnThemeChanged;
	}

	/// <summary>
	/// Reads the system animation setting once per load. That setting decides both the tracker mode
	/// and the timer rate: 33 ms, about 30 frames a second, when animating, 500 ms otherwise.
	/// </summary>
	private void OnLoaded(object _, RoutedEventArgs __)
	{
		this._animate = AnimationsEnabled();
		this._tracker = new LiveFlowTracker(this._animate);
		this._nextPoll = 0L;
		this._lastOn = RouteFlowDiagram.On;
		this._demo = true;
		this._demoLane = 0;
		this._demoStart = LiveFlowTracker.NowMs();
		RouteSelection? routing = App.Current?.Routing;
		if (routing != null)
		{
			routing.Changed += OnRoutingChanged;
		}
		if (this._timer == null)
		{
			this._timer = this.DispatcherQueue.CreateTimer();
		}
		this._timer.Interval = TimeSpan.FromMilliseconds(this._animate ? 33 : 500);
		// Removing the handler before adding it keeps a reused timer from calling OnTick twice
		// after a second load.
		this._timer.Tick -= OnTick;
		this._timer.Tick += OnTick;
		this._timer.Start();
		Render(forceRepaint: true);
	}

	/// <summary>
	/// The timer is only stopped, not discarded, so a later load can restart it. The routing
	/// handler is removed to pair with the subscription in OnLoaded.
	/// </summary>
	private void OnUnloaded(object _, RoutedEventArgs __)
	{
		this._timer?.Stop();
		RouteSelection? routing = App.Current?.Routing;
		if (routing != null)
		{
			routing.Changed -= OnRoutingChanged;
		}
	}

	private void OnRoutingChanged(object? _, EventArgs __)
	{
		Render(forceRepaint: true);
	}

	private void OnStageSizeChanged(object _, SizeChangedEventArgs __)
	{
		Render(forceRepaint: true);
	}

	private void OnThemeChanged(FrameworkElement _, object __)
	{
		Render(forceRepaint: true);
	}

	/// <summary>
	/// Does nothing while the window is hidden. A change in On discards the tracker, so data from
	/// the other state never mixes in, and schedules an immediate poll.
	/// </summary>
	private void OnTick(DispatcherQueueTimer _, object __)
	{
		if (!(App.Current?.IsWindowVisible ?? false))
		{
			return;
		}
		bool on = RouteFlowDiagram.On;
		if (on != this._lastOn)
		{
			this._lastOn = on;
			this._tracker = new LiveFlowTracker(this._animate);
			this._nextPoll = 0L;
		}
		UpdateDemo();
		if (on)
		{
			long now = LiveFlowTracker.NowMs();
			// Polls at most once per PollInterval and never while a poll is in flight.
			if (now >= this._nextPoll && !this._reading)
			{
				this._nextPoll = now + (long)RouteFlowDiagram.PollInterval.TotalMilliseconds;
				// Started without being awaited. _reading is set before PollAsync's first await,
				// so the next tick already sees it.
				PollAsync(this._tracker);
			}
			// Tick advances the tracker's animation state and returns new alerts, which Announce
			// may voice.
			Announce(this._tracker.Tick(LiveFlowTracker.NowMs()));
		}
		Render(forceRepaint: false);
	}

	/// <summary>
	/// Reads the stats to find the newest flow id, then asks for the page of flows starting up to
	/// 300 ids earlier. IO and timeout errors are swallowed, and the finally block always clears
	/// _reading.
	/// </summary>
	private async Task PollAsync(LiveFlowTracker tracker)
	{
		ServiceClient? service = App.Current?.Service;
		if (service == null || !service.IsConnected)
		{
			return;
		}
		this._reading = true;
		try
		{
			if (await service.GetStatsAsync() is not StatsMessage { Stats: CoreStats stats })
			{
				return;
			}
			// Example: LastFlowId 1000 gives from = 700; LastFlowId 120 gives from = 0, avoiding
			// unsigned underflow.
			ulong from = stats.LastFlowId > 300 ? stats.LastFlowId - 300 : 0uL;
			// Results are used only if the tracker was not replaced during the awaits and the
			// service is still on.
			if (await service.GetFlowsAsync(from, 300u) is FlowsMessage { Page: FlowsPage page } && tracker == this._tracker && RouteFlowDiagram.On)
			{
				IReadOnlyList<ProxyProfile> profiles = App.Current?.Settings.Proxies ?? Array.Empty<ProxyProfile>();
				// Each flow is classified by FlowExit against the configured proxies and labelled
				// with FlowLabel, shortened to 22 characters for the packet text.
				List<LiveAlert> alerts = tracker.Ingest(page.Flows, LiveFlowTracker.NowMs(), (FlowRecord flow) => FlowExit.Of(flow.Outbound, flow.ErrorKind, profiles), (FlowRecord flow) => DemoCycle.ShortLabel(FlowLabel(flow), 22));
				Announce(alerts);
			}
		}
		catch (Exception ex) when (ex is IOException || ex is TimeoutException)
		{
		}
		finally
		{
			this._reading = false;
		}
	}

	/// <summary>
	/// Picks the first available label: the domain, then the app's file name, then the destination
	/// IP, then a localized fallback. For example, an App value of "C:\Apps\tool.exe" gives "tool".
	/// </summary>
	private static string FlowLabel(FlowRecord flow)
	{
		string? domain = FlowInfo.Domain(flow);
		if (domain != null)
		{
			return domain;
		}
		if (!string.IsNullOrEmpty(flow.App))
		{
			string? name = System.IO.Path.GetFileNameWithoutExtension(flow.App);
			// If the path yields no file name, the raw App value is used.
			return string.IsNullOrEmpty(name) ? flow.App : name;
		}
		return string.IsNullOrEmpty(flow.DstIp) ? Strings.Get(Resources2.ResourceKeys.qo(), null) : flow.DstIp;
	}

	/// <summary>
	/// Entering the demo restarts its cycle at lane 0. While the demo is active, the lane is
	/// recomputed from the elapsed time on every tick.
	/// </summary>
	private void UpdateDemo()
	{
		long now = LiveFlowTracker.NowMs();
		bool demoActive = DemoCycle.Active(RouteFlowDiagram.On, this._tracker.Busy, this._tracker.LastFlowMs, now);
		if (demoActive != this._demo)
		{
			if (demoActive)
			{
				this._demoStart = now;
				this._demoLane = 0;
			}
			this._demo = demoActive;
		}
		if (this._demo)
		{
			this._demoLane = DemoCycle.Lane(now - this._demoStart);
		}
	}

	/// <summary>
	/// Voices at most one alert per call. It prefers the last error, otherwise the last alert of
	/// any kind, and never more than once per AnnounceGapMs.
	/// </summary>
	private void Announce(List<LiveAlert> alerts)
	{
		LiveAlert? liveAlert = alerts.LastOrDefault((LiveAlert a) => FlowOutcomes.IsError(a.Outcome)) ?? alerts.LastOrDefault();
		if (liveAlert == null)
		{
			return;
		}
		long now = LiveFlowTracker.NowMs();
		if (now - this._announcedAt < AnnounceGapMs)
		{
			return;
		}
		// The timestamp is updated even when no automation peer exists, so the 5 s gap still
		// applies.
		this._announcedAt = now;
		AutomationPeer? automationPeer = FrameworkElementAutomationPeer.FromElement(this) ?? FrameworkElementAutomationPeer.CreatePeerForElement(this);
		if (automationPeer != null)
		{
			// MostRecent lets a newer notification replace one still waiting to be read.
			automationPeer.RaiseNotificationEvent(AutomationNotificationKind.Other, AutomationNotificationProcessing.MostRecent, IssueLabel(liveAlert.Outcome) + Resources2.ResourceKeys.fP() + liveAlert.Domain, Resources2.ResourceKeys.ak());
		}
	}

	private RouteColors CurrentColors => new RouteColors(base.ActualTheme == ElementTheme.Dark, Colored);

	/// <summary>
	/// Returns early until the stage has a positive width. Parts that change rarely (boxes, wires,
	/// accessible name, demo tag) are rebuilt only when their key changes or a repaint is forced.
	/// The caption, counts, issue button, overlay and bubbles are updated on every call.
	/// </summary>
	private void Render(bool forceRepaint)
	{
		double actualWidth = this._stage.ActualWidth;
		if (actualWidth <= 0.0)
		{
			return;
		}
		RouteColors colors = CurrentColors;
		bool on = RouteFlowDiagram.On;
		// While the service is off, no live alerts are drawn, even if the tracker still holds
		// some.
		IReadOnlyDictionary<FlowStop, LiveAlert> alerts = (on ? this._tracker.Alerts : new Dictionary<FlowStop, LiveAlert>());
		// The key covers everything the boxes depend on: lane, demo, on, colour state, theme,
		// route identity, width, and each alert's stop, lane and kind. Kind is 1 for an error and
		// 2 otherwise, so an alert only ageing does not cause a rebuild.
		string boxesKey = string.Join(Resources2.ResourceKeys.qP(), this.ShownLane, this._demo, on, Colored, base.ActualTheme, RouteFlowDiagram.Route?.Id, RouteFlowDiagram.Route?.Name, actualWidth,
			string.Join(Resources2.ResourceKeys.lQ(), alerts.Select((KeyValuePair<FlowStop, LiveAlert> a) => $"{a.Key}{a.Value.Lane}{(FlowOutcomes.IsError(a.Value.Outcome) ? 1 : 2)}")));
		if (forceRepaint || boxesKey != this._boxesKey)
		{
			this._boxesKey = boxesKey;
			BuildBoxes(colors, alerts);
			DrawWires(actualWidth, colors);
			AutomationProperties.SetName(this._stage, this.DescribeRoute());
			this._demoTag.Opacity = (this._demo ? 1.0 : 0.0);
			this._demoTag.Background = new SolidColorBrush(colors.Chip);
			this._demoTag.BorderBrush = new SolidColorBrush(colors.Border);
			if (this._demoTag.Child is TextBlock textBlock)
			{
				textBlock.Foreground = Secondary;
			}
		}
		// The caption appears only during the demo and shows the text for the current demo lane.
		this._caption.Visibility = (this._demo ? Visibility.Visible : Visibility.Collapsed);
		this._caption.Text = (this._demo ? Captions[this._demoLane] : Resources2.ResourceKeys.Ew());
		this._caption.Foreground = TextBrush;
		this._hint.Visibility = (on ? Visibility.Collapsed : Visibility.Visible);
		// Counts appear only when on and at least one connection has been seen.
		this._counts.Visibility = ((on && this._tracker.Connections > 0) ? Visibility.Visible : Visibility.Collapsed);
		if (this._counts.Visibility == Visibility.Visible)
		{
			this._counts.Text = Strings.Format(Resources2.ResourceKeys.qp(), this._tracker.Connections, this._tracker.Failed, this._tracker.Blocked);
		}
		// The persistent issue button is used only when animations are off.
		LiveAlert? lastIssue = (on && !this._animate) ? this._tracker.LastIssue : null;
		if (lastIssue != null)
		{
			this._lastIssue.Visibility = Visibility.Visible;
			this._lastIssueText.Text = Strings.Format(Resources2.ResourceKeys.qQ(), RouteFlowDiagram.IssueLabel(lastIssue.Outcome), lastIssue.Domain);
			this._lastIssueText.Foreground = TextBrush;
			// The cast relies on the Content that the constructor built, whose first child is the
			// icon.
			if (((StackPanel)this._lastIssue.Content).Children[0] is FontIcon fontIcon)
			{
				fontIcon.Foreground = new SolidColorBrush(FlowOutcomes.IsError(lastIssue.Outcome) ? colors.Error : colors.Warn);
			}
			AutomationProperties.SetName(this._lastIssue, this._lastIssueText.Text);
		}
		else
		{
			this._lastIssue.Visibility = Visibility.Collapsed;
		}
		DrawOverlay(actualWidth, colors, alerts);
		DrawBubbles(actualWidth, colors, alerts);
	}

	/// <summary>
	/// Inactive lanes are drawn first, thin and in the border colour. The shown lane is added last,
	/// thicker and in the active colour, so it sits on top where the paths share the centre line.
	/// </summary>
	private void DrawWires(double w, RouteColors colors)
	{
		this._wires.Children.Clear();
		for (int i = 0; i < 3; i++)
		{
			if (i != this.ShownLane)
			{
				RouteFlowDiagram.AddPath(this._wires, new RoutePath(w, i), colors.Border, 1.6);
			}
		}
		RouteFlowDiagram.AddPath(this._wires, new RoutePath(w, this.ShownLane), colors.Active, 2.4);
	}

	/// <summary>
	/// Adds the three stretches as separate polylines. Nothing is drawn between points 1–2 and 5–6,
	/// the parts that run through the central box and the lane box.
	/// </summary>
	private static void AddPath(Canvas canvas, RoutePath geometry, Color color, double thickness, double opacity = 1.0)
	{
		for (int i = 0; i < 3; i++)
		{
			canvas.Children.Add(RouteFlowDiagram.MakeSegment(geometry, i, color, thickness, opacity));
		}
	}

	/// <summary>
	/// <paramref name="stretch"/> selects a stretch of the route. 0 is points 0–1 (device to
	/// engine), 1 is points 2–5 (engine to exit box) and 2 is points 6–9 (exit box to website).
	/// </summary>
	private static Polyline MakeSegment(RoutePath geometry, int stretch, Color color, double thickness, double opacity)
	{
		// Any stretch value other than 0 or 1 falls to the last range, points 6–9.
		Polyline polyline = new Polyline
		{
			Stroke = new SolidColorBrush(color),
			StrokeThickness = thickness,
			StrokeLineJoin = PenLineJoin.Round,
			StrokeStartLineCap = PenLineCap.Round,
			StrokeEndLineCap = PenLineCap.Round,
			Opacity = opacity
		};
		(int, int) tuple = stretch switch
		{
			0 => (0, 1),
			1 => (2, 5),
			_ => (6, 9),
		};
		int first = tuple.Item1;
		int last = tuple.Item2;
		for (int i = first; i <= last; i++)
		{
			polyline.Points.Add(geometry.Points[i]);
		}
		return polyline;
	}

	/// <summary>
	/// Clears and redraws on every render. The overlay is empty when the service is off and no demo
	/// runs. All three lane paths are built because each alert and packet frame carries its own
	/// lane.
	/// </summary>
	private void DrawOverlay(double w, RouteColors colors, IReadOnlyDictionary<FlowStop, LiveAlert> alerts)
	{
		this._overlay.Children.Clear();
		if (!RouteFlowDiagram.On && !this._demo)
		{
			return;
		}
		long now = LiveFlowTracker.NowMs();
		RoutePath[] paths = new RoutePath[3]
		{
			new RoutePath(w, 0),
			new RoutePath(w, 1),
			new RoutePath(w, 2)
		};
		foreach (LiveAlert item in alerts.Values)
		{
			// Alert stops map onto route stretches: Exit to 1, Website to 2, None to no segment,
			// and every other stop to 0, the first stretch.
			int stretch = FlowOutcomes.Stop(item.Outcome) switch
			{
				FlowStop.Exit => 1,
				FlowStop.Website => 2,
				FlowStop.None => -1,
				_ => 0,
			};
			if (stretch >= 0)
			{
				Color color = (FlowOutcomes.IsError(item.Outcome) ? colors.Error : colors.Warn);
				// When animating, the alert segment fades by the tracker's alert alpha. Otherwise
				// it is drawn fully opaque.
				this._overlay.Children.Add(RouteFlowDiagram.MakeSegment(paths[item.Lane], stretch, color, 2.8, this._animate ? LiveFlowTracker.AlertAlpha(item, now) : 1.0));
			}
		}
		PacketRenderer painter = new PacketRenderer(this._overlay, colors, Secondary);
		if (this._animate)
		{
			// Animated packets come from the demo timeline or from the live tracker.
			foreach (PacketFrame frame in (this._demo ? RouteFlowDiagram.DemoFrames(now - this._demoStart, this._demoLane) : this._tracker.Frames(now)))
			{
				painter.DrawPacket(paths[frame.Lane], frame, w);
			}
			return;
		}
		// Without animation, static marks stand in for the moving packets, drawn on the demo lane
		// or the real route lane.
		painter.DrawInspectionMarks(paths[this._demo ? this._demoLane : RouteFlowDiagram.RouteLane], this.ShownDpi, this.ShownLock);
	}

	/// <summary>
	/// Returns up to three packets. Packet index i is in flight when PacketProgress returns a value
	/// for the elapsed time. Demo packets carry tint 0, so they use the plain packet colour, and no
	/// label.
	/// </summary>
	private static List<PacketFrame> DemoFrames(long time, int lane)
	{
		List<PacketFrame> list = new List<PacketFrame>();
		for (int i = 0; i < 3; i++)
		{
			double? progress = DemoCycle.PacketProgress(time, i);
			if (progress.HasValue)
			{
				double value = progress.GetValueOrDefault();
				list.Add(new PacketFrame(value, lane, DemoCycle.Split(lane), DemoCycle.Lock(lane), 0, DemoCycle.EdgeFade(value), null));
			}
		}
		return list;
	}

	/// <summary>
	/// The key combines each alert's outcome, lane and time with the width and theme. The buttons
	/// are rebuilt only when it changes, so clickable elements are not replaced on every 33 ms
	/// tick.
	/// </summary>
	private void DrawBubbles(double w, RouteColors colors, IReadOnlyDictionary<FlowStop, LiveAlert> alerts)
	{
		string bubblesKey = string.Join(Resources2.ResourceKeys.lQ(), alerts.Values.Select((LiveAlert a) => $"{a.Outcome}{a.Lane}{a.AtMs}")) + w + base.ActualTheme.ToString();
		if (bubblesKey == this._bubblesKey)
		{
			return;
		}
		this._bubblesKey = bubblesKey;
		this._bubbles.Children.Clear();
		foreach (LiveAlert alert in alerts.Values)
		{
			Color color = (FlowOutcomes.IsError(alert.Outcome) ? colors.Error : colors.Warn);
			string issue = RouteFlowDiagram.IssueLabel(alert.Outcome);
			Button button = new Button
			{
				Padding = new Thickness(8.0, 2.0, 8.0, 2.0),
				MinHeight = 0.0,
				MinWidth = 0.0,
				CornerRadius = new CornerRadius(11.0),
				BorderThickness = new Thickness(1.0),
				BorderBrush = new SolidColorBrush(color),
				Background = new SolidColorBrush(RouteFlowDiagram.Blend(colors.Box, color, 0.14)),
				Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4.0, Children = { new FontIcon
				{
					Glyph = Resources2.ResourceKeys.EP(),
					FontSize = 11.0,
					Foreground = new SolidColorBrush(color)
				},
				new TextBlock { Text = issue, FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = TextBrush } } }
			};
			AutomationProperties.SetName(button, issue + Resources2.ResourceKeys.fP() + alert.Domain);
			AutomationProperties.SetHelpText(button, Strings.Get(Resources2.ResourceKeys.qL(), null));
			button.Click += async (_, _) => await ShowAlertAsync(alert);
			// Measuring with unlimited space gives the natural size before layout, so the button
			// can be centred on its point.
			button.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			Size desiredSize = button.DesiredSize;
			Point point = RouteFlowDiagram.BubblePoint(alert, w);
			// Keeps the button inside the stage. If the button is wider than the stage, Math.Max
			// pins its left edge to 0.
			Canvas.SetLeft(button, Math.Clamp(point.X - desiredSize.Width / 2.0, 0.0, Math.Max(0.0, w - desiredSize.Width)));
			Canvas.SetTop(button, point.Y - desiredSize.Height / 2.0);
			this._bubbles.Children.Add(button);
		}
	}

	/// <summary>
	/// Lane centres follow the grid of three star columns with LaneGap spacing. For w = 520 each
	/// column is (520 − 16) / 3 = 168, so the centres are 84, 260 and 436.
	/// </summary>
	private static Point BubblePoint(LiveAlert alert, double w)
	{
		double laneX = (w - 2 * LaneGap) / 3.0 * (alert.Lane + 0.5) + alert.Lane * LaneGap;
		// Exit bubbles are clamped at least 80 from either edge, or half the width on narrow
		// stages. With w = 300, lane 0's centre of about 47.3 moves to 80. The Y values 183, 299
		// and 51 are the middles of the three gaps.
		double edgeInset = Math.Min(80.0, w / 2.0);
		return FlowOutcomes.Stop(alert.Outcome) switch
		{
			FlowStop.Exit => new Point(Math.Min(Math.Max(laneX, edgeInset), w - edgeInset), 183.0),
			FlowStop.Website => new Point(w / 2.0, 299.0),
			_ => new Point(w / 2.0, 51.0),
		};
	}

	/// <summary>
	/// Reads the tracker's last issue when clicked, not when the button was drawn.
	/// </summary>
	private async void OnLastIssueClick(object _, RoutedEventArgs __)
	{
		LiveAlert? lastIssue = this._tracker.LastIssue;
		if (lastIssue != null)
		{
			await ShowAlertAsync(lastIssue);
		}
	}

	/// <summary>
	/// Returns without a dialog if one is already open or the control has no XamlRoot. The body has
	/// up to three lines: the distinct, non-empty domain and app, the outcome text, and an optional
	/// hint looked up by key prefix.
	/// </summary>
	private async Task ShowAlertAsync(LiveAlert alert)
	{
		if (this._dialogOpen || this.XamlRoot == null)
		{
			return;
		}
		List<string> lines = new List<string>();
		List<string> subjects = new string[] { alert.Domain, alert.App }.Where((string s) => !string.IsNullOrEmpty(s)).Distinct().ToList();
		lines.Add(string.Join(Resources2.ResourceKeys.fn(), subjects));
		lines.Add(Strings.Get(Resources2.ResourceKeys.vV() + FlowOutcomes.Key(alert.Outcome), null));
		string? hintKey = FlowOutcomes.HintKey(alert.Outcome);
		if (hintKey != null)
		{
			lines.Add(Strings.Get(Resources2.ResourceKeys.vv() + hintKey, null));
		}
		ContentDialog dialog = new ContentDialog
		{
			XamlRoot = this.XamlRoot,
			RequestedTheme = this.ActualTheme,
			Title = RouteFlowDiagram.IssueLabel(alert.Outcome),
			Content = new TextBlock { Text = string.Join(Resources2.ResourceKeys.HP(), lines), TextWrapping = TextWrapping.Wrap },
			CloseButtonText = Strings.Get(Resources2.ResourceKeys.SG(), null),
			DefaultButton = ContentDialogButton.Close
		};
		this._dialogOpen = true;
		// Errors from showing the dialog are swallowed, and the finally block always clears the
		// open flag.
		try
		{
			await dialog.ShowAsync();
		}
		catch (Exception ex) when (ex is InvalidOperationException || ex is COMException)
		{
		}
		finally
		{
			this._dialogOpen = false;
		}
	}

	/// <summary>
	/// The children stack to exactly TotalH, matching the Y coordinates in RoutePath. IssueColor
	/// returns the error or warning colour of an alert at a stop, or null if there is none.
	/// </summary>
	private void BuildBoxes(RouteColors colors, IReadOnlyDictionary<FlowStop, LiveAlert> issues)
	{
		Color? IssueColor(FlowStop stop)
		{
			if (!issues.TryGetValue(stop, out LiveAlert? result))
			{
				return null;
			}
			return FlowOutcomes.IsError(result.Outcome) ? colors.Error : colors.Warn;
		}

		issues.TryGetValue(FlowStop.Exit, out LiveAlert? exit);
		this._boxes.Children.Clear();
		this._boxes.Children.Add(Pill(Resources2.ResourceKeys.qq(), Strings.Get(Resources2.ResourceKeys.qR(), null), null, colors));
		this._boxes.Children.Add(new Border { Height = Gap1 });
		this._boxes.Children.Add(GtBox(colors, IssueColor(FlowStop.Gt), IssueColor(FlowStop.Dns), IssueColor(FlowStop.Block)));
		this._boxes.Children.Add(new Border { Height = Gap2 });
		Grid grid = new Grid { Height = LaneH, ColumnSpacing = LaneGap };
		for (int i = 0; i < 3; i++)
		{
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
			// Only the lane box whose index matches the exit alert's lane is outlined.
			Color? issueColor = ((exit != null && exit.Lane == i) ? new Color?(FlowOutcomes.IsError(exit.Outcome) ? colors.Error : colors.Warn) : null);
			Border border = this.LaneBox(i, issueColor, colors);
			Grid.SetColumn(border, i);
			grid.Children.Add(border);
		}
		this._boxes.Children.Add(grid);
		this._boxes.Children.Add(new Border { Height = Gap3 });
		this._boxes.Children.Add(Pill(Resources2.ResourceKeys.EC(), Strings.Get(Resources2.ResourceKeys.qi(), null), IssueColor(FlowStop.Website), colors));
	}

	/// <summary>
	/// An issue colour replaces the border colour and thickens it from 1.4 to 2.0.
	/// </summary>
	private static Border Pill(string icon, string title, Color? issueColor, RouteColors colors)
	{
		Border border = new Border
		{
			Height = PillH,
			HorizontalAlignment = HorizontalAlignment.Center,
			Padding = new Thickness(16.0, 0.0, 16.0, 0.0),
			CornerRadius = new CornerRadius(20.0),
			Background = new SolidColorBrush(colors.Box),
			BorderBrush = new SolidColorBrush(issueColor ?? colors.Border),
			BorderThickness = new Thickness(issueColor.HasValue ? 2.0 : 1.4)
		};
		StackPanel stackPanel = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8.0,
			VerticalAlignment = VerticalAlignment.Center
		};
		FontIcon fontIcon = new FontIcon
		{
			Glyph = icon,
			FontSize = 15.0
		};
		fontIcon.Foreground = TextBrush;
		stackPanel.Children.Add(fontIcon);
		stackPanel.Children.Add(new TextBlock { Text = title, FontSize = 15.0, FontWeight = FontWeights.SemiBold, Foreground = TextBrush, VerticalAlignment = VerticalAlignment.Center });
		border.Child = stackPanel;
		return border;
	}

	/// <summary>
	/// Builds the central box of height GtH: a title row, then two rows of two chips. The first row
	/// is tinted by the Dns and Block alerts. In the second row's right chip, the mint border
	/// appears only when ShownDpi is true, and the chip dims when it is false. The outer border
	/// takes the issue colour of its own stop, otherwise mint when Colored.
	/// </summary>
	private Border GtBox(RouteColors colors, Color? gtColor, Color? dnsColor, Color? blockColor)
	{
		StackPanel stackPanel = new StackPanel
		{
			Spacing = 6.0
		};
		StackPanel titleRow = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6.0,
			Margin = new Thickness(0.0, 0.0, 0.0, 2.0)
		};
		titleRow.Children.Add(new TextBlock { Text = Resources2.ResourceKeys.qr(), FontSize = 15.0, FontWeight = FontWeights.ExtraBold, Foreground = TextBrush });
		titleRow.Children.Add(new TextBlock { Text = Strings.Get(Resources2.ResourceKeys.qS(), null), FontSize = 12.5, Foreground = Secondary, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
		stackPanel.Children.Add(titleRow);
		stackPanel.Children.Add(ChipRow(Chip(Strings.Get(Resources2.ResourceKeys.qE(), null), colors, true, false, dnsColor), Chip(Strings.Get(Resources2.ResourceKeys.qG(), null), colors, true, false, blockColor)));
		Border torSplit = Chip(Strings.Get(Resources2.ResourceKeys.qs(), null), colors);
		Border dpiChip = Chip(Strings.Get(Resources2.ResourceKeys.qH(), null), colors, ShownDpi, true);
		stackPanel.Children.Add(ChipRow(torSplit, dpiChip));
		return new Border
		{
			Height = GtH,
			Padding = new Thickness(10.0),
			CornerRadius = new CornerRadius(14.0),
			Background = new SolidColorBrush(RouteFlowDiagram.WithAlpha(global::App.Theming.ThemePalette.MintColor, (base.ActualTheme == ElementTheme.Dark) ? 0.14 : 0.1)),
			BorderBrush = new SolidColorBrush(gtColor ?? (Colored ? global::App.Theming.ThemePalette.MintColor : colors.Border)),
			BorderThickness = new Thickness(gtColor.HasValue ? 2.2 : 1.8),
			Child = stackPanel
		};
	}

	/// <summary>
	/// Two equal star columns, so both chips get half the row width minus the spacing.
	/// </summary>
	private static Grid ChipRow(Border left, Border right)
	{
		Grid grid = new Grid
		{
			ColumnSpacing = 6.0,
			Height = 26.0
		};
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
		Grid.SetColumn(right, 1);
		grid.Children.Add(left);
		grid.Children.Add(right);
		return grid;
	}

	/// <summary>
	/// An inactive chip drops to 40% opacity. The mint border is used only for a chip flagged dpi
	/// that is active, and an issue colour tints the background by 16%.
	/// </summary>
	private static Border Chip(string text, RouteColors colors, bool active = true, bool dpi = false, Color? issueColor = null)
	{
		return new Border
		{
			CornerRadius = new CornerRadius(13.0),
			Background = new SolidColorBrush((!issueColor.HasValue) ? colors.Chip : RouteFlowDiagram.Blend(colors.Chip, issueColor.Value, 0.16)),
			BorderBrush = new SolidColorBrush(issueColor ?? (dpi && active ? global::App.Theming.ThemePalette.MintColor : Microsoft.UI.Colors.Transparent)),
			BorderThickness = new Thickness(issueColor.HasValue ? 1.6 : 1.2),
			Opacity = (active ? 1.0 : 0.4),
			Padding = new Thickness(6.0, 0.0, 6.0, 0.0),
			Child = new TextBlock
			{
				Text = text,
				FontSize = 12.0,
				FontWeight = FontWeights.SemiBold,
				Foreground = TextBrush,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
				TextTrimming = TextTrimming.CharacterEllipsis
			}
		};
	}

	/// <summary>
	/// Subtitle and label depend on the mode. In the demo, lane 1 gets its own subtitle, and the
	/// lane matching the real route gets a marker label. Outside the demo, only the shown lane
	/// names the route's kind and name.
	/// </summary>
	private Border LaneBox(int lane, Color? routeColor, RouteColors colors)
	{
		bool isShown = lane == this.ShownLane;
		ProxyProfile? route = RouteFlowDiagram.Route;
		string subtitle = (this._demo ? ((lane == 1) ? Strings.Get(Resources2.ResourceKeys.qT(), null) : RouteFlowDiagram.LaneSubs[lane]) : ((isShown && route != null) ? ProxyKinds.Label(route.KindValue) : RouteFlowDiagram.LaneSubs[lane]));
		string routeLabel;
		if (!this._demo)
		{
			if (!isShown)
			{
				routeLabel = Resources2.ResourceKeys.Ew();
			}
			else
			{
				routeLabel = route?.Name ?? Resources2.ResourceKeys.Ew();
			}
		}
		else
		{
			routeLabel = ((lane == RouteFlowDiagram.RouteLane) ? Strings.Get(Resources2.ResourceKeys.qt(), null) : Resources2.ResourceKeys.Ew());
		}
		StackPanel content = new StackPanel { Spacing = 2.0, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(4.0, 0.0, 4.0, 0.0) };
		FontIcon fontIcon = new FontIcon
		{
			Glyph = RouteFlowDiagram.LaneGlyphs[lane],
			FontSize = 15.0,
			Height = 20.0
		};
		fontIcon.Foreground = ((isShown && Colored) ? new SolidColorBrush((base.ActualTheme == ElementTheme.Dark) ? global::App.Theming.ThemePalette.MintColor : global::App.Theming.ThemePalette.MintDeepColor) : Secondary);
		content.Children.Add(fontIcon);
		content.Children.Add(RouteFlowDiagram.LaneText(RouteFlowDiagram.LaneTitles[lane], 13.0, FontWeights.Bold, TextBrush));
		content.Children.Add(RouteFlowDiagram.LaneText(subtitle, 11.0, FontWeights.Medium, Secondary));
		content.Children.Add(RouteFlowDiagram.LaneText(routeLabel, 11.0, FontWeights.Medium, Secondary));
		// A lane that is neither shown nor flagged by an exit alert is dimmed to 45% and keeps a
		// thin border.
		return new Border
		{
			CornerRadius = new CornerRadius(14.0),
			Background = new SolidColorBrush((isShown && Colored) ? RouteFlowDiagram.WithAlpha(global::App.Theming.ThemePalette.MintColor, (base.ActualTheme == ElementTheme.Dark) ? 0.2 : 0.12) : colors.Box),
			BorderBrush = new SolidColorBrush(routeColor ?? (isShown ? colors.Active : colors.Border)),
			BorderThickness = new Thickness((isShown || routeColor.HasValue) ? 2.0 : 1.4),
			Opacity = ((isShown || routeColor.HasValue) ? 1.0 : 0.45),
			Child = content
		};
	}

	private static TextBlock LaneText(string text, double size, Windows.UI.Text.FontWeight weight, Brush foreground)
	{
		return new TextBlock
		{
			Text = text,
			FontSize = size,
			FontWeight = weight,
			Foreground = foreground,
			HorizontalAlignment = HorizontalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis,
			TextWrapping = TextWrapping.NoWrap,
			MaxLines = 1
		};
	}

	/// <summary>
	/// Builds the stage's accessible name from the real route, not the demo lane. It adds the
	/// optional inspection and encryption notes, the hint while off, and every demo caption while
	/// the demo runs.
	/// </summary>
	private string DescribeRoute()
	{
		string text = Strings.Get(Resources2.ResourceKeys.qR(), null) + Resources2.ResourceKeys.qU() + RouteFlowDiagram.LaneTitles[RouteFlowDiagram.RouteLane];
		ProxyProfile? route = RouteFlowDiagram.Route;
		if (route != null)
		{
			text += Resources2.ResourceKeys.IO() + ProxyKinds.Label(route.KindValue) + Resources2.ResourceKeys.Io();
		}
		text += Resources2.ResourceKeys.qu() + Strings.Get(Resources2.ResourceKeys.qi(), null) + Resources2.ResourceKeys.om();
		if (RouteFlowDiagram.RouteDpi)
		{
			text += Resources2.ResourceKeys.eR() + Strings.Get(Resources2.ResourceKeys.qV(), null);
		}
		if (RouteFlowDiagram.RouteEncrypted)
		{
			text += Resources2.ResourceKeys.eR() + Strings.Get(Resources2.ResourceKeys.qv(), null);
		}
		if (!RouteFlowDiagram.On)
		{
			text += Resources2.ResourceKeys.eR() + Strings.Get(Resources2.ResourceKeys.qk(), null);
		}
		if (this._demo)
		{
			text += Resources2.ResourceKeys.eR() + Strings.Get(Resources2.ResourceKeys.qK(), null) + Resources2.ResourceKeys.fP() + string.Join(Resources2.ResourceKeys.qW(), RouteFlowDiagram.Captions) + Resources2.ResourceKeys.om();
		}
		return text;
	}

	/// <summary>
	/// The localized title comes from a fixed key prefix joined with the outcome's key.
	/// </summary>
	private static string IssueLabel(FlowOutcome outcome)
	{
		return Strings.Get(Resources2.ResourceKeys.qw() + FlowOutcomes.Key(outcome), null);
	}

	/// <summary>
	/// Looked up from the application resources on every access, so forced repaints after a theme
	/// change pick up the new brush.
	/// </summary>
	private static Brush TextBrush => (Brush)Microsoft.UI.Xaml.Application.Current.Resources[Resources2.ResourceKeys.ef()];

	private static Brush Secondary => (Brush)Microsoft.UI.Xaml.Application.Current.Resources[Resources2.ResourceKeys.ea()];

	private static TextBlock HintText(string text)
	{
		return new TextBlock
		{
			Text = text,
			FontSize = 12.0,
			TextAlignment = TextAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Center,
			TextWrapping = TextWrapping.Wrap,
			Foreground = Secondary
		};
	}

	/// <summary>
	/// Falls back to animating if the system setting cannot be read.
	/// </summary>
	private static bool AnimationsEnabled()
	{
		try
		{
			return new UISettings().AnimationsEnabled;
		}
		catch (Exception e) when (e is COMException || e is InvalidCastException)
		{
			return true;
		}
	}

	/// <summary>
	/// a is a fraction in 0–1. For example, 0.14 gives alpha round(35.7) = 36.
	/// </summary>
	private static Color WithAlpha(Color c, double a)
	{
		return Color.FromArgb((byte)Math.Round(a * 255.0), c.R, c.G, c.B);
	}

	/// <summary>
	/// Interpolates each RGB channel from a toward b by p. Alpha is the larger of a's alpha and p ×
	/// 255. For example, red 255 → 0 at p = 0.16 gives round(214.2) = 214.
	/// </summary>
	private static Color Blend(Color a, Color b, double p)
	{
		return Color.FromArgb(Math.Max(a.A, (byte)Math.Round(p * 255.0)), (byte)Math.Round(a.R + (b.R - a.R) * p), (byte)Math.Round(a.G + (b.G - a.G) * p), (byte)Math.Round(a.B + (b.B - a.B) * p));
	}

	/// <summary>
	/// Ten points form a right-angled route: down the centre, across to the lane, down through the
	/// lane box, back to the centre, and down to the bottom pill. The Y values are the layout
	/// totals, and 183 and 299 are the middles of the second and third gaps.
	/// </summary>
	private readonly struct RoutePath
	{
		public Point[] Points { get; }

		public double[] CumulativeLengths { get; }

		public RoutePath(double w, int lane)
		{
			double centerX = w / 2.0;
			double laneX = (w - 2 * LaneGap) / 3.0 * (lane + 0.5) + lane * LaneGap;
			Points = new Point[10]
			{
				new Point(centerX, PillH),
				new Point(centerX, 62.0),
				new Point(centerX, 168.0),
				new Point(centerX, 183.0),
				new Point(laneX, 183.0),
				new Point(laneX, 198.0),
				new Point(laneX, 284.0),
				new Point(laneX, 299.0),
				new Point(centerX, 299.0),
				new Point(centerX, 314.0)
			};
			// Every segment is horizontal or vertical, so the sum of the x and y differences is
			// its true length. Slow segments count at 30%. For w = 520 and lane 0 the totals are
			// 0, 22, 53.8, 68.8, 244.8, 259.8, 285.6, 300.6, 476.6 and 491.6.
			CumulativeLengths = new double[10];
			double distance = 0.0;
			for (int i = 1; i < 10; i++)
			{
				double length = Math.Abs(Points[i].X - Points[i - 1].X) + Math.Abs(Points[i].Y - Points[i - 1].Y);
				distance += (IsSlowSegment(i - 1) ? (length * 0.3) : length);
				CumulativeLengths[i] = distance;
			}
		}

		/// <summary>
		/// Segments 1 and 5 run inside the central box and the lane box. DrawMarker draws nothing
		/// on them.
		/// </summary>
		public static bool IsSlowSegment(int seg)
		{
			if (seg != 1)
			{
				return seg == 5;
			}
			return true;
		}

		/// <summary>
		/// Returns the first segment whose end total reaches u, so u = 0 gives segment 0. Any u
		/// past the end gives the last segment, 8.
		/// </summary>
		public int SegmentAt(double u)
		{
			for (int i = 1; i < 10; i++)
			{
				if (u <= CumulativeLengths[i])
				{
					return i - 1;
				}
			}
			return 8;
		}

		/// <summary>
		/// Maps progress t to distance piecewise through fixed stops. For example, t = 0.4 lies in
		/// 0.3–0.55, so the fraction is 0.4 and the distance is 53.8 + 206 × 0.4 = 136.2 in the w =
		/// 520 example, which falls in segment 3. Values below 0 clamp to the start, and values
		/// above 1 clamp to the end.
		/// </summary>
		public double DistanceAtProgress(double t)
		{
			double[] progressStops = new double[6] { 0.0, 0.22, 0.3, 0.55, 0.62, 1.0 };
			int[] pointStops = new int[6] { 0, 1, 2, 5, 6, 9 };
			for (int i = 1; i < progressStops.Length; i++)
			{
				if (t <= progressStops[i] || i == progressStops.Length - 1)
				{
					double fraction = Math.Clamp((t - progressStops[i - 1]) / (progressStops[i] - progressStops[i - 1]), 0.0, 1.0);
					return CumulativeLengths[pointStops[i - 1]] + (CumulativeLengths[pointStops[i]] - CumulativeLengths[pointStops[i - 1]]) * fraction;
				}
			}
			return CumulativeLengths[9];
		}
	}

	/// <summary>
	/// Draws packet markers onto the overlay canvas. Long is a single bar's length, Short its
	/// thickness, Half each of a split pair's lengths, and Gap the space between the pair.
	/// </summary>
	private readonly struct PacketRenderer
	{
		private readonly Canvas _canvas;

		private readonly RouteColors _colors;

		private readonly Brush _labelBrush;

		private const double Long = 13.0;

		private const double Short = 7.0;

		private const double Half = 6.0;

		private const double Gap = 5.0;

		public PacketRenderer(Canvas overlay, RouteColors colors, Brush labelBrush)
		{
			_canvas = overlay;
			_colors = colors;
			_labelBrush = labelBrush;
		}

		/// <summary>
		/// Skips invisible frames. Tint 1 uses the error colour, 2 the warning colour, and anything
		/// else the default packet colour. A label is drawn only when the marker was actually drawn
		/// and the frame has text.
		/// </summary>
		public void DrawPacket(RoutePath path, PacketFrame frame, double w)
		{
			if (frame.Alpha <= 0.0)
			{
				return;
			}
			Color? color = frame.Tint switch
			{
				1 => new Color?(_colors.Error),
				2 => new Color?(_colors.Warn),
				_ => null,
			};
			(double X, double Y, bool Horizontal)? anchor = DrawMarker(path, path.DistanceAtProgress(frame.Progress), frame.Alpha, frame.Split, frame.Lock, color);
			if (anchor is not { } anchorPoint || frame.Label is not string label)
			{
				return;
			}
			TextBlock labelBlock = new TextBlock
			{
				Text = label,
				FontSize = 10.0,
				FontWeight = FontWeights.SemiBold,
				Foreground = _labelBrush,
				Opacity = frame.Alpha
			};
			labelBlock.Measure(new Size(220.0, 20.0));
			Size desiredSize = labelBlock.DesiredSize;
			double left;
			double top;
			// On a horizontal run the label sits centred above the marker. On a vertical run it
			// sits to the right, moved 9 further when a lock is drawn at x + 9.
			if (anchorPoint.Horizontal)
			{
				left = anchorPoint.X - desiredSize.Width / 2.0;
				top = anchorPoint.Y - desiredSize.Height - 6.0;
			}
			else
			{
				left = anchorPoint.X + 12.0 + (frame.Lock ? 9 : 0);
				top = anchorPoint.Y - desiredSize.Height / 2.0;
			}
			Canvas.SetLeft(labelBlock, Math.Clamp(left, 0.0, Math.Max(0.0, w - desiredSize.Width)));
			Canvas.SetTop(labelBlock, top);
			_canvas.Children.Add(labelBlock);
		}

		/// <summary>
		/// Marks the midpoints of segments 0, 4 and 8, one on each visible stretch. Segment 0 lies
		/// before index 2, so it never shows the split or lock.
		/// </summary>
		public void DrawInspectionMarks(RoutePath geometry, bool split, bool encrypt)
		{
			int[] array = new int[3] { 0, 4, 8 };
			foreach (int i in array)
			{
				DrawMarker(geometry, (geometry.CumulativeLengths[i] + geometry.CumulativeLengths[i + 1]) / 2.0, 1.0, split, encrypt, null);
			}
		}

		/// <summary>
		/// Returns null, drawing nothing, inside the two slow segments. Otherwise it interpolates
		/// the position within the segment and returns it with the run direction.
		/// </summary>
		private (double X, double Y, bool Horizontal)? DrawMarker(RoutePath path, double u, double alpha, bool split, bool encrypt, Color? color)
		{
			int seg = path.SegmentAt(u);
			if (RoutePath.IsSlowSegment(seg))
			{
				return null;
			}
			bool pastEngine = seg >= 2;
			Point start = path.Points[seg];
			Point end = path.Points[seg + 1];
			double segmentLength = path.CumulativeLengths[seg + 1] - path.CumulativeLengths[seg];
			double fraction = ((segmentLength <= 0.0) ? 0.0 : ((u - path.CumulativeLengths[seg]) / segmentLength));
			double x = start.X + (end.X - start.X) * fraction;
			double y = start.Y + (end.Y - start.Y) * fraction;
			bool horizontal = start.Y == end.Y;
			// Horizontal runs point left or right by their end points. Vertical runs always point
			// down, the only way this route's vertical segments travel.
			double dirX = (horizontal ? ((end.X >= start.X) ? 1 : (-1)) : 0);
			double dirY = ((!horizontal) ? 1 : 0);
			if (split && pastEngine)
			{
				DrawBar(x, y, Half, horizontal, color, alpha);
				// The second half-bar sits Half + Gap = 11 behind the first, against the direction
				// of travel.
				DrawBar(x - dirX * (Half + Gap), y - dirY * (Half + Gap), Half, horizontal, color, alpha);
			}
			else
			{
				DrawBar(x, y, Long, horizontal, color, alpha);
			}
			if (encrypt && pastEngine)
			{
				DrawLock(x + 9.0, y - 4.0, alpha);
			}
			return (x, y, horizontal);
		}

		/// <summary>
		/// The bar's length lies along the run and its thickness across it, centred on (cx, cy). An
		/// outline is added only for untinted bars when the palette defines an edge colour.
		/// </summary>
		private void DrawBar(double cx, double cy, double length, bool horizontal, Color? color, double alpha)
		{
			double width = (horizontal ? length : Short);
			double height = (horizontal ? Short : length);
			Rectangle rectangle = new Rectangle
			{
				Width = width,
				Height = height,
				RadiusX = 3.5,
				RadiusY = 3.5,
				Fill = new SolidColorBrush(color ?? _colors.Packet),
				Opacity = alpha
			};
			if (!color.HasValue && _colors.PacketEdge is Color edge)
			{
				rectangle.Stroke = new SolidColorBrush(edge);
				rectangle.StrokeThickness = 1.0;
			}
			Canvas.SetLeft(rectangle, cx - width / 2.0);
			Canvas.SetTop(rectangle, cy - height / 2.0);
			_canvas.Children.Add(rectangle);
		}

		/// <summary>
		/// Draws a 7 × 5.5 body with its top-left corner at (x, y). The shackle is a clockwise arc
		/// between x + 1.3 and x + 5.7, which are 4.4 apart, exactly twice the 2.2 radius. It forms
		/// a half circle over the body's top edge.
		/// </summary>
		private void DrawLock(double x, double y, double alpha)
		{
			SolidColorBrush brush = new SolidColorBrush(_colors.Lock);
			Rectangle rectangle = new Rectangle
			{
				Width = 7.0,
				Height = 5.5,
				RadiusX = 1.5,
				RadiusY = 1.5,
				Fill = brush,
				Opacity = alpha
			};
			Canvas.SetLeft(rectangle, x);
			Canvas.SetTop(rectangle, y);
			_canvas.Children.Add(rectangle);
			Microsoft.UI.Xaml.Shapes.Path path = new Microsoft.UI.Xaml.Shapes.Path
			{
				Stroke = brush,
				StrokeThickness = 1.4,
				StrokeStartLineCap = PenLineCap.Round,
				StrokeEndLineCap = PenLineCap.Round,
				Opacity = alpha
			};
			PathGeometry pathGeometry = new PathGeometry();
			PathFigure pathFigure = new PathFigure
			{
				StartPoint = new Point(x + 1.3, y),
				IsClosed = false
			};
			pathFigure.Segments.Add(new ArcSegment
			{
				Point = new Point(x + 5.7, y),
				Size = new Size(2.2, 2.2),
				SweepDirection = SweepDirection.Clockwise
			});
			pathGeometry.Figures.Add(pathFigure);
			path.Data = pathGeometry;
			_canvas.Children.Add(path);
		}
	}
}
