/*
 * Names the processor architectures a build can target, plus Any.
 */
namespace JaldeLio.RDP.Client.Updater.Enums
{
    public enum Architectures
    {
        x64,
        x86,
        Any
    }
}
