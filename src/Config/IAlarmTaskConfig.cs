using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Config
{
    /// <summary>
    /// Settings for the task that reports alarms.
    /// </summary>
    public interface IAlarmTaskConfig
    {
        bool Enabled { get; }

        TimerOptions Timer { get; }

        /// <summary>
        /// The outcoming queue for alarms measurements.
        /// </summary>
        string AlarmQueue { get; }
    }
}
