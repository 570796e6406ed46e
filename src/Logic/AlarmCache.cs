using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.AlarmManagerClient;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Config;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic
{
    /// <summary>
    /// Holds alarms between flushes so they reach the alarm manager as one batch; every method may
    /// be called from several threads.
    /// </summary>
    public class AlarmCache : IAlarmCache
    {
        private readonly ConcurrentQueue<Alarm> alarmsInCurrentWindow = new ConcurrentQueue<Alarm>();
        private readonly IAlarmTaskConfig config;
        private readonly IAlarmManagerClient alarmManagerClient;

        public AlarmCache(IAlarmTaskConfig config, IAlarmManagerClient alarmManagerClient)
        {
            this.config = config;
            this.alarmManagerClient = alarmManagerClient;
        }

        public void SetAlarm(Alarm alarm) => alarmsInCurrentWindow.Enqueue(alarm);

        public void SetAlarms(IEnumerable<Alarm> alarms)
        {
            foreach (var alarm in alarms)
            {
                SetAlarm(alarm);
            }
        }

        public void Clear() => alarmsInCurrentWindow.Clear();

        public IEnumerable<Alarm> GetAllCurrentAlarms() => alarmsInCurrentWindow.ToList();

        public void Flush()
        {
            try
            {
                // Snapshot first, so alarms enqueued during the merge are left for the next flush.
                var alarms = GetAllCurrentAlarms();
                alarmManagerClient.Merge(alarms, config.AlarmQueue);
                // Runs only after a successful merge, so a failed merge keeps the alarms for the
                // next attempt. Only the snapshot's alarms, the oldest in the queue, are dequeued.
                for (var i = alarms.Count(); i > 0; i--)
                {
                    alarmsInCurrentWindow.TryDequeue(out _);
                }
                Logger.Info($"{alarms.Count()} Alarms flushed.");
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the caller never sees a failed flush.
                Logger.Error($"Flush - error: {ex.Message}", ex);
            }
        }
    }
}
