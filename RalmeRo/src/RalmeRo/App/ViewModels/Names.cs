using RalmeRo.Contracts;

namespace RalmeRo.App.ViewModels;

/// <summary>Status words the Home screen matches: the service's conditions, modes and error codes,
/// the client's own pipe error, and the results it logs.</summary>
public static class Names
{
    public const string Unstable = Conditions.Unstable;
    public const string Connecting = Conditions.WaitingNetwork;
    public const string ModeApp = "socks";
    public const string ModeAll = "tun";
    public const string ErrorService = "service_unreachable";
    public const string ErrorPrepare = ErrorCodes.InvalidConfig;
    public const string ErrorStart = ErrorCodes.CoreStartFailed;
    public const string ErrorUnexpectedExit = ErrorCodes.EngineStalled;
    public const string ErrorNoCore = ErrorCodes.CoreUnavailable;
    public const string ResultAppMode = "app_mode";
    public const string ResultError = "error";
}
