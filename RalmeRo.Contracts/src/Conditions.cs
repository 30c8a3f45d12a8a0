/*
 * Holds the string constants for two engine conditions: waiting for network and unstable.
 */
namespace RalmeRo.Contracts;

public static class Conditions
{
    public const string WaitingNetwork = "waiting_network";
    public const string Unstable = "unstable";
}
