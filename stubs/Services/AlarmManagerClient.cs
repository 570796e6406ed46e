// Stand-in for the company library Braroro.Elvovia.TC.Omnia.AlarmManagerClient, in place of the alarm manager:
// it keeps the open alarms in a JSON file (a path relative to the program's folder) and publishes each change as an AlarmCollection on the queue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Newtonsoft.Json;

namespace Braroro.Elvovia.TC.Omnia.AlarmManagerClient
{
    public interface IAlarmManagerClient
    {
        /// <summary>Opens the alarms with no end time, closes the others, and publishes them on the queue.</summary>
        void Merge( IEnumerable<Alarm> alarms, string queue );

        /// <summary>The asset's open alarms, with their end time set to the given time.</summary>
        IEnumerable<Alarm> GetAlarmsToCloseCurrentOpenedAlarms( string assetUid, DateTime time );
    }

    public class LocalAlarmManagerClient : IAlarmManagerClient
    {
        private readonly object locker = new object();
        private readonly IMessageBroker messageBroker;
        private readonly string stateFile;
        private List<Alarm> openAlarms;

        public LocalAlarmManagerClient( IMessageBroker messageBroker, string stateFile )
        {
            this.messageBroker = messageBroker;
            this.stateFile = Path.GetFullPath( stateFile, AppContext.BaseDirectory );
            Directory.CreateDirectory( Path.GetDirectoryName( this.stateFile ) );
            openAlarms = File.Exists( this.stateFile ) ? JsonConvert.DeserializeObject<List<Alarm>>( File.ReadAllText( this.stateFile ) ) : new List<Alarm>();
        }

        /// <summary>A repeat of an open alarm (same asset, code and details) is not opened twice; nothing changes when the send fails.</summary>
        public void Merge( IEnumerable<Alarm> alarms, string queue )
        {
            lock ( locker )
            {
                var open = new List<Alarm>( openAlarms );
                var changed = new List<Alarm>();
                foreach ( var alarm in alarms )
                {
                    if ( alarm.EndTime == null )
                    {
                        if ( open.Any( a => a.AssociatedAsset == alarm.AssociatedAsset && a.Code == alarm.Code && Details( a ) == Details( alarm ) ) )
                        {
                            continue;
                        }

                        open.Add( alarm );
                    }
                    else if ( open.RemoveAll( a => a.Uid == alarm.Uid ) == 0 )
                    {
                        continue;
                    }

                    changed.Add( alarm );
                }

                if ( changed.Count == 0 )
                {
                    return;
                }

                if ( !messageBroker.Send( queue, new AlarmCollection( changed ) ) )
                {
                    throw new IOException( $"Alarms not sent to {queue}" );
                }

                openAlarms = open;
                File.WriteAllText( stateFile, JsonConvert.SerializeObject( openAlarms ) );
            }
        }

        public IEnumerable<Alarm> GetAlarmsToCloseCurrentOpenedAlarms( string assetUid, DateTime time )
        {
            lock ( locker )
            {
                var alarms = JsonConvert.DeserializeObject<List<Alarm>>( JsonConvert.SerializeObject( openAlarms.Where( a => a.AssociatedAsset == assetUid ) ) );
                alarms.ForEach( a => a.EndTime = time );
                return alarms;
            }
        }

        private static string Details( Alarm alarm ) => string.Join( ",", alarm.Parameters?.Select( p => $"{p.Key}={p.Value}" ) ?? Enumerable.Empty<string>() );
    }
}
