using Braroro.Elvovia.TC.Libs.DataModels;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic
{
    public interface IAlarmCache
    {
        /// <summary>
        /// Updates an alarm in the cache 
        /// </summary>
        /// <param name="alarm">Alarm to be store</param>
        void SetAlarm( Alarm alarm );

        /// <summary>
        /// Updates many alarms in the cache
        /// </summary>
        /// <param name="alarms">Alarms list to be updated</param>
        void SetAlarms( IEnumerable<Alarm> alarms );

        /// <summary>
        /// Get all current alarms with their status.
        /// NONE, NEW and REPEATED are waiting to be reported, CLEARED are still on queue to send clear to alarm manager
        /// </summary>
        /// <returns>All alarms in the cache</returns>
        IEnumerable<Alarm> GetAllCurrentAlarms();

        /// <summary>
        /// Remove all items from the cache
        /// </summary>
        void Clear();

        /// <summary>
        /// Pushes the cached alarm state out of memory.
        /// </summary>
        void Flush();
    }
}
