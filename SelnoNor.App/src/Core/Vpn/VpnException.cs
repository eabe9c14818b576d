/*
 * Exception whose message ConnectAsync raises to report a failed connection.
 */
namespace SelnoNor.App.Core.Vpn;

public sealed class VpnException : Exception
{
    public VpnException(string message) : base(message)
    {
    }
}
