/*
 * Receives camera messages through the listener. For each message, the sender's address is looked
 * up in the detectors cache, and that decides what is produced: a transit for counting, an LPR
 * asset-collection measurement, a plate transaction, or a violation with decrypted images and
 * plate. The timer callback takes the collected transits under the same lock, groups them by
 * detection unit and sends one measurement collection per unit. When a send fails and backup is
 * on, it stores those transits in the repository. Nothing runs until ExecuteAsync, which names the
 * broker, starts the timer when counts are enabled and starts listening.
 */
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.DataPersistence;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Config;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Tasks
{
    /// <summary>
    /// Turns each camera message into lane counts, plate reads, plate transactions and violations.
    /// The transits of a period are counted per detection unit and sent when the timer elapses.
    /// </summary>
    internal class MeasurementTask : Libs.Abstractions.ServiceHosting.HostedServiceBase
    {
        /// <summary>
        /// Guards each append to transits and the swap in OnTimerElapsed, which can run at the same
        /// time as message handling.
        /// </summary>
        private readonly object locker = new object();
        private readonly IMessageBroker messageBroker;
        private readonly IMeasurementTaskConfig config;
        private readonly ICamerasListener camerasListener;
        private readonly IDetectorsCache detectorsCache;
        private readonly IMessageConverter messageConverter;
        private readonly ILprTransactionSender lprTransactionSender;
        private readonly IImageProcessor imageProcessor;
        private readonly IPlateProcessor plateProcessor;
        private readonly IRepository<Transit> transitsDbRepository;
        /// <summary>
        /// Not readonly because OnTimerElapsed replaces it with a fresh list each period.
        /// </summary>
        private List<Transit> transits = new List<Transit>();

        public MeasurementTask(IMessageBroker messageBroker, IMeasurementTaskConfig config, ICamerasListener camerasListener,
                               IDetectorsCache detectorsCache, IMessageConverter messageConverter, ILprTransactionSender lprTransactionSender,
                               IImageProcessor imageProcessor, IPlateProcessor plateProcessor, IRepository<Transit> transitsDbRepository)
        {
            this.messageBroker = messageBroker ?? throw new ArgumentNullException(nameof(messageBroker));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.camerasListener = camerasListener ?? throw new ArgumentNullException(nameof(camerasListener));
            this.detectorsCache = detectorsCache ?? throw new ArgumentNullException(nameof(detectorsCache));
            this.messageConverter = messageConverter ?? throw new ArgumentNullException(nameof(messageConverter));
            this.lprTransactionSender = lprTransactionSender ?? throw new ArgumentNullException(nameof(lprTransactionSender));
            this.imageProcessor = imageProcessor ?? throw new ArgumentNullException(nameof(imageProcessor));
            this.plateProcessor = plateProcessor ?? throw new ArgumentNullException(nameof(plateProcessor));
            this.transitsDbRepository = transitsDbRepository ?? throw new ArgumentNullException(nameof(transitsDbRepository));
        }

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // When disabled, the task finishes at once, with no timer and no listener.
            if (!config.Enabled)
            {
                return Task.CompletedTask;
            }

            messageBroker.Name = GetType().Name;
            if (config.SendCountsEnabled)
            {
                // Without this timer nothing ever empties transits. That is also why transits are
                // collected only when SendCountsEnabled is set.
                StartTimer(config.Timer);
            }

            // The listener stops accepting connections once it is disposed.
            cancellationToken.Register(() => (camerasListener as IDisposable)?.Dispose());
            // The returned task is the listener's. Each message it receives is handled by
            // OnMessageReceived.
            return camerasListener.StartAsync(OnMessageReceived, cancellationToken);
        }

        private void OnMessageReceived(MessageData message)
        {
            // With IgnoreCameraTime set, the local clock always wins. Otherwise the camera's time
            // is used, and the local clock only when the message carries none.
            var timeStamp = config.IgnoreCameraTime ? Clock.Now : message.TimeStamp ?? Clock.Now;
            // One address can be both a detection unit and a plate reader, so each branch below
            // tests its own lookup.
            var unit = detectorsCache.GetDetectorUnit(message.Address);
            var reader = detectorsCache.GetLicencePlateDetector(message.Address);
            if (unit == null && reader == null)
            {
                Logger.Warn($"Message from unknown address {message.Address} dropped");
                return;
            }

            if (config.SendCountsEnabled && unit != null)
            {
                lock (locker)
                {
                    transits.Add(new Transit { TimeStamp = timeStamp, LaneId = message.LaneId, DetectionUnitId = unit.Id });
                }
            }

            // This needs the flag, a known reader and a message that passes
            // IsFullyAssetCollection. The plate transaction below needs no flag.
            if (config.LprAssetCollection && reader != null && message.IsFullyAssetCollection())
            {
                lprTransactionSender.SendLprAssetCollection(messageConverter.ConvertToPlateMeasurement(message, reader, timeStamp));
            }

            if (reader != null && message.IsFully())
            {
                lprTransactionSender.SendTransaction(messageConverter.ConvertToLpr(message, reader, timeStamp));
            }

            // The images are decrypted only for a message with a violation. The decrypted fields
            // are set on the message before ConvertToViolation receives it.
            if (config.CheckViolationsEnabled && unit != null && message.CheckViolation(config.SignalToCheckForViolation) > 0)
            {
                message.DecryptedOcrImage = imageProcessor.GetDecryptedOcrImage(unit, message.ImageOcr, message.DownloadFile);
                message.DecryptedContextImage = imageProcessor.GetDecryptedContextImage(unit, message.ImageCtx, message.DownloadFile);
                message.DecryptedPlate = plateProcessor.GetPlateRead(message);
                lprTransactionSender.SendViolation(messageConverter.ConvertToViolation(message, unit, timeStamp));
            }
        }

        /// <summary>
        /// Sends the counts of the period that ends now, one collection per detection unit. When a
        /// send fails, the unit's transits are stored for MeasurementRecoveryTask.
        /// </summary>
        protected override void OnTimerElapsed(object state)
        {
            // The time is taken once, so every measurement and stored transit of this period
            // shares the same end.
            var endPeriod = Clock.Now;
            List<Transit> period;
            lock (locker)
            {
                // Swapping the list keeps the lock to two assignments. Sending happens outside it,
                // and new transits go to the fresh list.
                period = transits;
                transits = new List<Transit>();
            }

            // For example, transits from units 3, 3 and 7 give two groups, and so at most two
            // sends.
            foreach (var unitTransits in period.GroupBy(t => t.DetectionUnitId))
            {
                var measurements = detectorsCache.GetNotAggregatedMeasurements(unitTransits.ToList(), endPeriod, unitTransits.Key);
                // A unit with no measurements is neither sent nor stored.
                if (!measurements.Any())
                {
                    continue;
                }

                Logger.Info($"Sending measures to topic {config.OutcomingQueue}");
                // Send reports failure by returning false. With SaveInternalBackup off, the counts
                // of a failed unit are lost.
                if (!messageBroker.Send(config.OutcomingQueue, new MeasurementCollection(measurements)) && config.SaveInternalBackup)
                {
                    foreach (var transit in unitTransits)
                    {
                        // Records on each transit the end of the period it was counted in before
                        // storing it.
                        transit.MeasurementTime = endPeriod;
                        transitsDbRepository.Add(transit);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                // The broker is disposed here because it is registered as transient, so this task
                // owns its own instance.
                messageBroker.Dispose();
            }
        }
    }
}
