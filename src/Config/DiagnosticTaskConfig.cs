/*
 * Binds the DiagnosticTask section to IDiagnosticTaskConfig with settable properties and no logic.
 * It holds an enable flag, a timer, the status and alarm queue names, a limit on tries and two
 * timer intervals.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Config
{
    [ConfigSection( "DiagnosticTask" )]
    public class DiagnosticTaskConfig: IDiagnosticTaskConfig
    {
        public bool Enabled { get; set; }

        public TimerOptions Timer { get; set; }

        public string DiagnosticStatusQueue { get; set; }
        /// <summary>
        /// The outcoming queue for alarms measurements.
        /// </summary>
        public string AlarmQueue { get; set; }

        /// <summary>
        /// No range is enforced here, so zero or negative values pass through as configured.
        /// </summary>
        public int MaxNumberOfTries { get; set; }

        public int RecoveryTimerInterval { get; set; }
        public int StoreTimerInterval { get; set; }
    }
}
