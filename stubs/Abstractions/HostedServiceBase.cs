// Stand-in for the company library Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting: a hosted service with a timer.
using System;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Microsoft.Extensions.Hosting;

namespace Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting
{
    public abstract class HostedServiceBase : IHostedService, IDisposable
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private Timer timer;

        /// <summary>Runs <see cref="ExecuteAsync"/> without waiting for it.</summary>
        public Task StartAsync( CancellationToken cancellationToken )
        {
            ExecuteAsync( cancellation.Token ).ContinueWith( t => Logger.Error( $"{GetType().Name} failed", t.Exception?.GetBaseException() ),
                                                             TaskContinuationOptions.OnlyOnFaulted );
            return Task.CompletedTask;
        }

        public Task StopAsync( CancellationToken cancellationToken )
        {
            timer?.Dispose();
            cancellation.Cancel();
            return Task.CompletedTask;
        }

        protected abstract Task ExecuteAsync( CancellationToken cancellationToken );

        /// <summary>Calls <see cref="OnTimerElapsed"/> after the due time, then at each interval.</summary>
        protected void StartTimer( TimerOptions options )
        {
            timer = new Timer( OnTimerElapsed, null, options.DueTime, options.Interval );
        }

        protected virtual void OnTimerElapsed( object state )
        {
        }

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        protected virtual void Dispose( bool disposing )
        {
            if ( disposing )
            {
                timer?.Dispose();
                cancellation.Dispose();
            }
        }
    }
}
