namespace RalmeRo.App.Services.Routing { public enum ProxyKind { Socks5, Http, Https, Shadowsocks, WireGuard, Vless } }
namespace RalmeRo.App.Services.Links { public enum DeepLinkTarget { Home, Inspect, Requester, Settings, Premium } }
namespace RalmeRo.App.Services.Hosts { public enum RuleList { Allow = 1, Hosts = 2, Block = 3 } public enum NameProblem { None, Empty, Invalid, Duplicate } public enum IpProblem { None, Empty, Invalid, Block } }
namespace RalmeRo.App.Services.Domains { public enum DomainRule { Default, Bypass, Allow, Block } }
namespace RalmeRo.App.Services { public enum DeleteResult { Deleted, ReauthNeeded, Error } public enum RestoreResult { Restored, Nothing, Error, NotConfigured, SignedOut } public enum UpdateKind { None, Optional, Required } }
namespace RalmeRo.App.Services.Live { public enum FlowOutcome { Ok, Blocked, Dns, Nxdomain, ProxyDown, ProxyAuth, ProxyRefused, Proxy, Tunnel, Connect, Relay, Other } public enum FlowStop { None, Block, Dns, Gt, Exit, Website } }
namespace RalmeRo.App.Services.Account { public enum AuthFailure { Network, SessionInvalid, ReauthNeeded, Other } }
namespace RalmeRo.App.Services.Diagnostics { public enum DebugLogSendResult { MailOpened, Empty, Saved, Failed } }
namespace RalmeRo.App.ViewModels { public enum HomeState { Connecting, Off, On, Paused, Stopping, Error, ServiceUnavailable } public enum FlowSort { Newest, Traffic, Name } public enum FlowProto { Any, Tcp, Udp } }
