/*
 * Publishes a batch of LPR assets, wrapped in an LprAssetCollection, through the broker passed to
 * the constructor, to the destination named by the configuration's LPRAsset setting. Sending is
 * skipped when that setting is null, and a failed send is only logged at info level, never thrown.
 */
using System;
using System.Collections.Generic;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Config;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic
{
    public class AssetSender : IAssetSender
    {
        private readonly IDependencyResolver dependencyResolver;
        private readonly IMessageBroker messageBroker;
        private readonly IAssetInventoryConfig config;
        private IMessageBroker messageBrokerMoi;

        /// <summary>
        /// A null broker, resolver or config fails at construction rather than at send time.
        /// </summary>
        public AssetSender(IMessageBroker messageBrokerMoi, IDependencyResolver dependencyResolver, IAssetInventoryConfig config)
        {
            this.dependencyResolver = dependencyResolver ?? throw new ArgumentNullException(nameof(dependencyResolver));
            this.messageBrokerMoi = messageBrokerMoi ?? throw new ArgumentNullException(nameof(messageBrokerMoi));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public void SendLprAsset(List<LprAsset> assets)
        {
            if (config.LPRAsset == null)
                return;

            Logger.Info("Sending lpr asset to topic LPR Asset");
            var sent = messageBrokerMoi.Send(config.LPRAsset, new LprAssetCollection(assets));
            // Send reports failure through its boolean result; the outcome is only logged and not
            // returned to the caller.
            if (!sent)
                Logger.Info("lpr asset not sent.");
        }
    }
}
