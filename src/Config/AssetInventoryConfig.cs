/*
 * Binds the AssetInventory configuration section to IAssetInventoryConfig as a settable property
 * bag with no logic of its own. It holds queue and topic names, two integer timer intervals, the
 * LPR asset list and a nested Kafka client configuration.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.Messaging.Kafka.Config;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Config
{
    [ConfigSection( "AssetInventory" )]
    public class AssetInventoryConfig: IAssetInventoryConfig
    {
        public bool Enabled { get; set; }
        public TimerOptions Timer { get; set; }
        public string DiagnosticStatusQueue { get; set; }
        public int RecoveryTimerInterval { get; set; }
        public int StoreTimerInterval { get; set; }
        public string[] LPRAsset { get; set; }
        /// <summary>
        /// A nested section, bound as a sub-object of AssetInventory.
        /// </summary>
        public KafkaConfiguration MoiClientConfiguration { get; set; }
        public string ResponseAssetTopic { get; set; }
        public string RequestAssetTopic { get; set; }
        public bool LogEnable { get; set; }

    }
}
