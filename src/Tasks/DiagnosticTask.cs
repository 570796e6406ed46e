/*
 * Periodically pings every detection unit in the detectors cache and turns each result into
 * diagnostic status messages and diagnostic alarms. When enabled, ExecuteAsync starts a timer;
 * each tick, OnTimerElapsed starts one Pinger per unit and subscribes DetectionUnitStatusRetrieved
 * to its result. That handler publishes the unit's status and reconciles its alarms through
 * SendDiagnosticStatus. It then records the status per associated detector in the shared
 * dictionary and publishes a mapped status for each detector. Alarms are staged in the alarm
 * cache, which is flushed at the end of every tick.
 */
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Omnia.Adapters.Utils;
using Braroro.Elvovia.TC.Omnia.AlarmManagerClient;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Config;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Rest;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Tasks
{
    internal class DiagnosticTask : Libs.Abstractions.ServiceHosting.HostedServiceBase
    {
        #region Fields

        /// <summary>
        /// Guards the close-then-open alarm sequence in SendDiagnosticStatus, because callbacks
        /// from pings that are not awaited can run at the same time.
        /// </summary>
        private readonly object locker = new object();
        private readonly IMessageBroker messageBroker;
        private readonly IAlarmCache alarmCache;
        private readonly IAlarmManagerClient alarmManagerClient;
        private readonly IDiagnosticTaskConfig config;
        private readonly IOmniaServerRestClient omniaServerClient;
        private readonly IDetectorsCache detectorsCache;
        /// <summary>
        /// Injected shared dictionary keyed by detector Uid, holding the latest status seen for the
        /// unit each detector belongs to; this class only writes to it.
        /// </summary>
        private readonly ConcurrentDictionary<string, WellKnownDetectionUnitStatusType> diagnosticUnitDiagnosticCache;

        /// <summary>
        /// Marks alarms owned by this task; CloseAllDiagnosticAlarmsDifferentThanCurrent only ever
        /// closes alarms carrying this code.
        /// </summary>
        private const string DIAGNOSTIC_ALARM_CODE = "DIAGNOSTIC";
        private const string DIAGNOSTIC_ALARM_DESCRIPTION = "Generic DIAGNOSTIC Alarm";
        /// <summary>
        /// Parameter key whose value holds the unit status text an alarm was opened for; it is
        /// compared with the current status to decide which alarms to close.
        /// </summary>
        private const string DIAGNOSTIC_ALARM_DETAILS = "Details";

        #endregion Fields

        #region Constructors

        public DiagnosticTask(IMessageBroker messageBroker, IDiagnosticTaskConfig config, IOmniaServerRestClient omniaServerClient, IDetectorsCache detectorsCache,
                             IAlarmManagerClient alarmManagerClient, IAlarmCache alarmCache, ConcurrentDictionary<string, WellKnownDetectionUnitStatusType> diagnosticUnitDiagnosticCache)
        {
            this.messageBroker = messageBroker ?? throw new ArgumentNullException(nameof(messageBroker));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.omniaServerClient = omniaServerClient ?? throw new ArgumentNullException(nameof(omniaServerClient));
            this.detectorsCache = detectorsCache ?? throw new ArgumentNullException(nameof(detectorsCache));
            this.diagnosticUnitDiagnosticCache = diagnosticUnitDiagnosticCache ?? throw new ArgumentNullException(nameof(diagnosticUnitDiagnosticCache));
            this.alarmManagerClient = alarmManagerClient ?? throw new ArgumentNullException(nameof(alarmManagerClient));
            this.alarmCache = alarmCache ?? throw new ArgumentNullException(nameof(alarmCache));
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Returns at once either way, since all work runs on timer ticks. When disabled, no timer
        /// is started and the task stays idle. Otherwise the broker is named after this class
        /// before the timer using config.Timer begins calling OnTimerElapsed.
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

        /// <summary>
        /// Runs once per Pinger result. Any exception is caught and logged, so a failure for one
        /// unit stays inside this callback and does not affect other units.
        /// </summary>
        private void DetectionUnitStatusRetrieved(PingerStatus pingStatus, Asset detectionUnit)
        {
            try
            {
                // Only Reachable counts as TrafficOn; every other pinger status becomes
                // TrafficOff.
                var detUnitStatus = pingStatus == PingerStatus.Reachable ? WellKnownDetectionUnitStatusType.TrafficOn
                                                                         : WellKnownDetectionUnitStatusType.TrafficOff;

                // The unit is handled before its detectors, so an exception here skips all of that
                // unit's detectors through the catch below.
                SendDiagnosticStatus(detUnitStatus, detectionUnit, AssetType.BULogicUnit);

                var detectors = detectorsCache.GetAssociatedDetectors(detectionUnit.Id);
                if (detectors.Any())
                {
                    foreach (var detector in detectors)
                    {
                        // Records the unit's status under each detector's Uid, overwriting any
                        // earlier value for that detector.
                        diagnosticUnitDiagnosticCache.AddOrUpdate(detector.Uid, detUnitStatus);
                        var trafficDtStatus = WellKnownTrafficDetectorStatusType.Unknown;
                        // Unit status maps to a detector status: TrafficOff becomes Offline, and
                        // TrafficOn becomes Idle.
                        switch (detUnitStatus)
                        {
                            case WellKnownDetectionUnitStatusType.TrafficOff:
                                trafficDtStatus = WellKnownTrafficDetectorStatusType.Offline;
                                break;

                            case WellKnownDetectionUnitStatusType.TrafficOn:
                                trafficDtStatus = WellKnownTrafficDetectorStatusType.Idle;
                                break;

                            default:
                                trafficDtStatus = WellKnownTrafficDetectorStatusType.Unknown;
                                break;
                        }
                        SendDetectorDiagnosticStatus(trafficDtStatus, detector, AssetType.LogicalUnit);
                    }
                }
                else
                {
                    Logger.Warn("Detectors not found for detection unit " + detectionUnit.Uid);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Unable to send diagnostic (and/or alarms): {ex}");
            }
        }

        /// <summary>
        /// assetType is used only in the log line. A failed send is only logged, and alarm
        /// reconciliation still runs, so alarms can change even when the status message was not
        /// delivered.
        /// </summary>
        private void SendDiagnosticStatus(WellKnownDetectionUnitStatusType status, Asset asset, AssetType assetType)
        {
            Logger.Debug($"Sending diagnostic status {status} to {assetType} with UID {asset.Uid}");

            var diagnosticStatusCollection = new DiagnosticStatusCollection()
            {
                Items = new System.Collections.Generic.List<DiagnosticStatus>()
                {
                    new DiagnosticStatus()
                    {
                        AssociatedAsset = asset.Uid,
                        StatusTime = Clock.Now.ToUniversalTime(),
                        LastUpdateTime = Clock.Now.ToUniversalTime(),
                        Status = (int)status
                    }
                }
            };

            Logger.Debug($"Sending diagnostic status: {status}");
            if (!messageBroker.Send(config.DiagnosticStatusQueue, diagnosticStatusCollection))
            {
                Logger.Warn("Current diagnostic status has not been sent");
            }

            lock (locker)
            {
                // Closing first and then opening under the same lock keeps one callback's close
                // and open from interleaving with another's for the same asset.
                CloseAllDiagnosticAlarmsDifferentThanCurrent(asset, status);

                // Example: with TrafficOn, open alarms whose details are "TrafficOff" are closed
                // and none is opened. With TrafficOff, alarms whose details differ from
                // "TrafficOff" are closed and a new alarm with details "TrafficOff" is opened.
                if (status != WellKnownDetectionUnitStatusType.TrafficOn)
                {
                    OpenAlarm(asset, WellKnownDetectionUnitStatusType.TrafficOff.ToString());
                }
            }
        }

        internal void OpenAlarm(Asset device, string alarmDetails)
        {
            // Builds an open-ended alarm, with a null EndTime and a fresh Guid as Uid, and only
            // stages it in the alarm cache. It is sent when OnTimerElapsed calls Flush.
            alarmCache.SetAlarm(new Alarm
            {
                Uid = Guid.NewGuid().ToString(),
                AssociatedAsset = device.Uid,
                Code = DIAGNOSTIC_ALARM_CODE,
                Description = DIAGNOSTIC_ALARM_DESCRIPTION,
                StartTime = Clock.Now.ToUniversalTime(),
                EndTime = null,
                ExternalId = device.ExternalId,
                Parameters = new System.Collections.Generic.List<Parameter>
                {
                    new Parameter
                    {
                        Key = DIAGNOSTIC_ALARM_DETAILS,
                        Value = alarmDetails,
                    }
                }
            });

            Logger.Info($"Alarm detector diagnostic added to {device.Type} Id={device.Id} Uid={device.Uid}");
        }

        private void CloseAllDiagnosticAlarmsDifferentThanCurrent(Asset device, WellKnownDetectionUnitStatusType deviceStatus)
        {
            // Asks the alarm manager client which of the device's currently open alarms should be
            // closed at Clock.Now. Of those, it keeps only alarms with this task's code whose
            // Details value differs from the current status. First throws if such an alarm has no
            // Details parameter; the exception reaches the catch in DetectionUnitStatusRetrieved.
            var alarmsToClose = alarmManagerClient.GetAlarmsToCloseCurrentOpenedAlarms(device.Uid, Clock.Now)
                .Where(x => x.Code == DIAGNOSTIC_ALARM_CODE && !x.Parameters.First(p => p.Key.Equals(DIAGNOSTIC_ALARM_DETAILS)).Value
                                 .Equals(deviceStatus.ToString()));
            // The Where is lazy, so Any, SetAlarms and Count each run the filter again over the
            // fetched alarms.
            if (alarmsToClose.Any())
            {
                alarmCache.SetAlarms(alarmsToClose);

                Logger.Debug($"{alarmsToClose.Count()} Diagnostic Alarms closed to device Id={device.Id}");
            }
        }

        /// <summary>
        /// Like the unit status, these timestamps are sent in UTC; no alarms are raised for
        /// detectors.
        /// </summary>
        private void SendDetectorDiagnosticStatus(WellKnownTrafficDetectorStatusType status, Asset asset, AssetType assetType)
        {
            // Builds the same message shape as SendDiagnosticStatus, with the detector status cast
            // to int.
            Logger.Debug($"Sending diagnostic status {status} to {assetType} with UID {asset.Uid}");
            var diagnosticStatusCollection = new DiagnosticStatusCollection()
            {
                Items = new System.Collections.Generic.List<DiagnosticStatus>()
                {
                    new DiagnosticStatus()
                    {
                        AssociatedAsset = asset.Uid,
                        StatusTime = Clock.Now.ToUniversalTime(),
                        LastUpdateTime = Clock.Now.ToUniversalTime(),
                        Status = (int)status
                    }
                }
            };

            Logger.Debug($"Sending diagnostic status: {status}");
            // A failed send is only logged, with no retry; the next tick sends a fresh status.
            if (!messageBroker.Send(config.DiagnosticStatusQueue, diagnosticStatusCollection))
            {
                Logger.Warn("Current diagnostic status has not been sent");
            }
        }

        protected override void OnTimerElapsed(object state)
        {
            // Each entry pairs an address string (Item1) with the unit asset (Item2). If there are
            // no units, the tick ends before the flush.
            var detectionUnits = detectorsCache.GetDetectorUnits();
            if (!detectionUnits.Any())
            {
                Logger.Info("No detector units found");
                return;
            }

            Logger.Info("Work has been started...");
            for (var i = 0; i < detectionUnits.Length; i++)
            {
                Logger.Debug($"[{i + 1}/{detectionUnits.Length}] Getting diagnostic info of detection unit {detectionUnits[i].Item2.Uid}");
                // IPAddress.Parse throws on malformed text. That ends the tick, which skips the
                // remaining units and the flush below.
                var p = new Pinger(IPAddress.Parse(detectionUnits[i].Item1),
                                   detectionUnits[i].Item2,
                                   4000);
                // The handler is subscribed before SendAsync so that the result is not missed.
                p.StatusRetrieved += DetectionUnitStatusRetrieved;
                // The returned task is discarded, so the loop starts all pings without waiting for
                // any reply; handlers run whenever each ping completes.
                _ = p.SendAsync();
            }

            // Pushes the alarms staged in the cache.
            alarmCache.Flush();
            Logger.Info("Work done.");
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                // The injected broker is disposed here, so this task ends its use for every holder
                // of that instance.
                messageBroker.Dispose();
            }
        }

        #endregion
    }
}
