/*
 * Read/write contract for the asset inventory settings, implemented by AssetInventoryConfig.
 * RequestAssetTopic is the only read-only member here, so code that holds just this interface
 * cannot reassign it, although the implementing class still has a setter for binding.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.Messaging.Kafka.Config;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Config
{
    public interface IAssetInventoryConfig
    {
        bool Enabled { get; set; }

        TimerOptions Timer { get; set; }

        /// <summary>
        /// The outcoming queue for regular measurements.
        /// </summary>
        string DiagnosticStatusQueue { get; set; }

        int RecoveryTimerInterval { get; set; }

        int StoreTimerInterval { get; set; }

        string[] LPRAsset { get; set; }

        public KafkaConfiguration MoiClientConfiguration { get; set; }

        public string ResponseAssetTopic { get; set; }

        public string RequestAssetTopic { get; }

        public bool LogEnable { get; set; }

    }
}
