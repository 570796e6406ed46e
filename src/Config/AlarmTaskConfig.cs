/*
 * Binds the TaskAlarm section to IAlarmTaskConfig: an enable flag, timer options and the outgoing
 * alarm queue name.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Config
{
    [ConfigSection( "TaskAlarm" )]
    public class AlarmTaskConfig: IAlarmTaskConfig
    {
        public bool Enabled { get; set; }
        public TimerOptions Timer { get; set; }
        public string AlarmQueue { get; set; }
    }
}
