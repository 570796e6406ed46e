/*
 * Periodically retries stored transits. It groups them by measurement time and then by detection
 * unit, and asks the detectors cache to build measurements for each group. Each group's
 * measurements are sent as one collection to the outgoing queue. A group's transits are deleted
 * only after a successful send, so failed or empty groups remain in the repository for the next
 * tick. The timer runs only when the configuration is enabled.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.DataPersistence;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Config;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Tasks
{
    internal class MeasurementRecoveryTask : Libs.Abstractions.ServiceHosting.HostedServiceBase
    {
        private readonly IMessageBroker messageBroker;
        private readonly IMeasurementRecoveryTaskConfig config;
        private readonly IDetectorsCache detectorsCache;
        /// <summary>
        /// Persistent store of transits awaiting recovery; a row stays there until its group's
        /// measurements are sent.
        /// </summary>
        private readonly IRepository<Transit> transitsDbRepository;

        public MeasurementRecoveryTask(IMessageBroker messageBroker,
                                       IDetectorsCache detectorsCache,
                                       IMeasurementRecoveryTaskConfig config,
                                       IRepository<Transit> transitsDbRepository)
        {
            this.messageBroker = messageBroker ?? throw new ArgumentNullException(nameof(messageBroker));
            this.detectorsCache = detectorsCache ?? throw new ArgumentNullException(nameof(detectorsCache));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.transitsDbRepository = transitsDbRepository ?? throw new ArgumentNullException(nameof(transitsDbRepository));
        }

        /// <summary>
        /// Returns immediately either way; when disabled no timer starts, and otherwise the broker
        /// is named after this class before ticks begin.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            if (!config.Enabled)
            {
                return Task.CompletedTask;
            }

            messageBroker.Name = GetType().Name;
            StartTimer(config.Timer);

            return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(object state)
        {
            // Reads the whole repository on every tick; an empty result ends the tick.
            var transits = transitsDbRepository.GetAll();

            if (!transits.Any())
            {
                return;
            }

            // Example: transits (T1, A), (T1, A) and (T2, B) give the times T1 and T2. T1 then
            // yields unit A with 2 transits, and T2 yields unit B with 1 transit.
            var endPeriods = transits.Select(m =>
                m.MeasurementTime
            ).Distinct();

            foreach (var endPeriod in endPeriods)
            {
                var transitsToRecovery = transits.Where(m =>
                    m.MeasurementTime == endPeriod
                ).ToList();

                var detectionUnitIds = transitsToRecovery.Select(m =>
                    m.DetectionUnitId
                ).Distinct();

                foreach (var detectionUnitId in detectionUnitIds)
                {
                    var transitsToRecoveryByDetectionUnitId = transitsToRecovery.Where(m =>
                        m.DetectionUnitId == detectionUnitId
                    ).ToList();

                    Logger.Info($"Recovering DetectionUnitId {detectionUnitId}, MeasurementTime {endPeriod}: {transitsToRecoveryByDetectionUnitId.Count} measures");

                    // The cache builds the measurements from exactly this group's transits, its
                    // measurement time and its unit.
                    var measurements = detectorsCache.GetNotAggregatedMeasurements(transitsToRecoveryByDetectionUnitId,
                                                                                   endPeriod,
                                                                                   detectionUnitId);

                    // If nothing is built, the transits are not deleted and are retried on the
                    // next tick.
                    if (measurements.Any())
                    {
                        Logger.Info($"Sending measures to topic {config.OutcomingQueue}");
                        // Deletion happens only on a successful send, so a failed send keeps the
                        // whole group for a later tick.
                        if (messageBroker.Send(config.OutcomingQueue, new MeasurementCollection(measurements)))
                        {
                            transitsToRecoveryByDetectionUnitId.ForEach(m => transitsDbRepository.Delete(m));
                        }
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                // The injected broker is disposed after base cleanup whenever disposing is true.
                messageBroker.Dispose();
            }
        }
    }
}
