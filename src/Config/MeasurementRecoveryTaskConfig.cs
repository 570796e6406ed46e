/*
 * Binds the MeasurementRecoveryTask section to IMeasurementRecoveryTaskConfig; the setters serve
 * binding, while the interface exposes getters only.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Config
{
    [ConfigSection( "MeasurementRecoveryTask" )]
    public class MeasurementRecoveryTaskConfig: IMeasurementRecoveryTaskConfig
    {
        public bool Enabled { get; set; }

        public string OutcomingQueue { get; set; }

        public TimerOptions Timer { get; set; }
    }
}
