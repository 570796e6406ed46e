using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging.Kafka.Config;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Config
{
    /// <summary>
    /// Bound from the "MeasurementTask" config section. It holds the outgoing queues, topics and
    /// feature switches for measurement processing.
    /// </summary>
    [ConfigSection( "MeasurementTask" )]
    public class MeasurementTaskConfig: IMeasurementTaskConfig
    {
        public bool Enabled { get; set; }

        /// <summary>
        /// Tells processing to disregard the time reported by the camera.
        /// </summary>
        public bool IgnoreCameraTime { get; set; }
        /// <summary>
        /// The outcoming queue for regular measurements.
        /// </summary>
        public string OutcomingQueue { get; set; }

        /// <summary>
        /// The outcoming queue for violation measurements.
        /// </summary>
        public string OutcomingViolationQueue { get; set; }

        public string OutcomingPlateReadQueue { get; set; }

        /// <summary>
        /// Digital input index on which we raise a <see cref="UnitViolation"/>.
        /// </summary>
        /// <remarks>
        /// Each detection units raises different number of violations. The conversation between the index of 
        /// digital input and violation is defined.
        /// </remarks>
        public int SignalToCheckForViolation { get; set; }

        public bool SendCountsEnabled { get; set; }

        public bool LprAssetCollection { get; set; }

        public bool CheckViolationsEnabled { get; set; }

        public TimerOptions Timer { get; set; }

        /// <summary>
        /// Topics that receive lite plate transactions.
        /// </summary>
        public string[] LPRTransactionLite { get; set; }

        /// <summary>
        /// Topics that receive full plate transactions, which include the overview image.
        /// </summary>
        public string[] LPRTransactionFull { get; set; }

        public string[] LPRAsset { get; set; }

        public KafkaConfiguration  MoiClientConfiguration { get; set; }

        public bool SaveInternalBackup { get; set; }
        /// <summary>
        /// Returns the full topics only when T is exactly LprTransactionFull; any other type gets
        /// the lite topics.
        /// </summary>
        public string[] GetLprTransactionTopics<T>()
        {
            return typeof( T ).Equals( typeof( LprTransactionFull ) ) ? LPRTransactionFull : LPRTransactionLite;
        }
    }
}
