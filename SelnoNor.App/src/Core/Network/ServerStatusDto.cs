/*
 * Server lifecycle states, carried in JSON under their exact names.
 */
namespace SelnoNor.App.Core.Network;

public enum ServerStatusDto
{
    PROVISIONING,
    ONLINE,
    OFFLINE,
    ERROR
}
