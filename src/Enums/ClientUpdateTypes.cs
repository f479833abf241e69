/*
 * Labels whether a client update concerns the application or the service.
 */
namespace JaldeLio.RDP.Client.Updater.Enums
{
    public enum ClientUpdateTypes
    {
        Application,
        Service
    }
}
