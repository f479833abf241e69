/*
 * Declares one asynchronous update run that takes parsed parameters and returns a wrapped status.
 */
using JaldeLio.RDP.Client.Updater.General;
using System.Threading.Tasks;
using static JaldeLio.RDP.Client.Updater.Core.ClientUpdater;

namespace JaldeLio.RDP.Client.Updater.Core
{
    public interface IClientUpdater
    {
        Task<Result<UpdateStatuses>> RunAsync(UpdateParameters parameters);
    }
}
