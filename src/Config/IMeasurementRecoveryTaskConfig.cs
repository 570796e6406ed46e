/*
 * Read-only contract for the measurement recovery task: an enable flag, the outgoing queue name
 * and timer options.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Config
{
    public interface IMeasurementRecoveryTaskConfig
    {
        bool Enabled { get; }
        string OutcomingQueue { get; }

        TimerOptions Timer { get; }
    }
}
