namespace JaldeLio.RDP.Client.Updater.Enums
{
    /// <summary>
    /// What the update server is asked for, sent as updateType.
    /// </summary>
    public enum UpdateTypes
    {
        Client
    }
}
