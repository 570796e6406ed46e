using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.Messaging.Kafka.Config;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Config
{
    /// <summary>
    /// Settings for converting camera messages into measurements, violations and plate
    /// transactions.
    /// </summary>
    public interface IMeasurementTaskConfig
    {
        bool Enabled { get; }

        bool IgnoreCameraTime { get; }
        /// <summary>
        /// The outcoming queue for regular measurements.
        /// </summary>
        string OutcomingQueue { get; }

        /// <summary>
        /// The outcoming queue for violation measurements.
        /// </summary>
        string OutcomingViolationQueue { get; }

        string OutcomingPlateReadQueue { get; }

        /// <summary>
        /// Digital input index on which we raise a <see cref="Libs.DataModels.UnitViolation"/>.
        /// </summary>
        /// <remarks>
        /// Each detection units raises different number of violations. The conversation between the index of 
        /// digital input and violation is defined.
        /// </remarks>
        int SignalToCheckForViolation { get; }

        bool SendCountsEnabled { get; }

        bool LprAssetCollection { get; }

        bool CheckViolationsEnabled { get; }

        TimerOptions Timer { get; }
        string[] LPRTransactionLite { get; set; }

        string[] LPRTransactionFull { get; set; }

        string[] LPRAsset { get; set; }

        public KafkaConfiguration MoiClientConfiguration { get; }

        public bool SaveInternalBackup { get; }
        /// <summary>
        /// Selects the topic list from the transaction type, full or lite.
        /// </summary>
        string[] GetLprTransactionTopics<T>();
    }
}
