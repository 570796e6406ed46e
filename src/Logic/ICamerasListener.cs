using System;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic
{
    public interface ICamerasListener
    {
        /// <summary>
        /// Starts to listen to connection requests from the IP cameras.
        /// </summary>
        /// <param name="token"> The cancellation token. </param>
        Task StartAsync(Action<MessageData> action, CancellationToken token);
    }
}
