using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Config;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Rest;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Logger = Braroro.Elvovia.TC.Libs.Abstractions.Logging.Logger;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Tasks
{
    /// <summary>
    /// Provides asset inventory functionality.
    /// </summary>
    internal class AssetInventory : HostedServiceBase
    {
        #region Fields

        private readonly IMapperResolver mapper;
        private readonly IMessageBroker messageBroker;
        private readonly IMessageConverter messageConverter;
        private readonly IAssetInventoryConfig config;
        private readonly IJsonSerializer serializer;
        private readonly IOmniaServerRestClient omniaServerClient;
        private readonly IAssetSender assetSender;
        private readonly ConcurrentDictionary<string, WellKnownDetectionUnitStatusType> diagnosticUnitDiagnosticCache;
        /// <summary>
        /// Map of Detection Unit identifiers and its DMS detector channels.
        /// </summary>
        protected Dictionary<string, List<Asset>> detectorsCache = new Dictionary<string, List<Asset>>();
        /// <summary>
        /// Cache of Detection Unit.
        /// </summary>
        protected List<Asset> detectionUnitsCache = new List<Asset>();
        private readonly Dictionary<AssetType, List<AssetType>> childrenAssetToRemove = new Dictionary<AssetType, List<AssetType>>
        {
            { AssetType.LprCamera,new List<AssetType> { AssetType.LprDector} }
        };

        private readonly IStatusMap statusMap;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AssetInventory"/> class.
        /// </summary>
        /// <param name="messageBroker">The message broker.</param>
        /// <param name="config">The asset inventory configuration.</param>
        /// <param name="omniaServerClient">The omnia server client.</param>
        /// <param name="assetSender">The asset sender.</param>
        /// <param name="messageConverter">The message converter.</param>
        /// <param name="mapper">The mapper.</param>
        /// <param name="serializer">The serializer.</param>
        /// <param name="diagnosticUnitDiagnosticCache">The diagnostic unit diagnostic cache.</param>
        /// <param name="statusMap">The status map.</param>
        /// <exception cref="ArgumentNullException"></exception>
        public AssetInventory(IMessageBroker messageBroker, IAssetInventoryConfig config,
            IOmniaServerRestClient omniaServerClient, IAssetSender assetSender,
            IMessageConverter messageConverter, IMapperResolver mapper, IJsonSerializer serializer,
            ConcurrentDictionary<string, WellKnownDetectionUnitStatusType> diagnosticUnitDiagnosticCache,
            IStatusMap statusMap)
        {
            this.messageBroker = messageBroker ?? throw new ArgumentNullException(nameof(messageBroker));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.omniaServerClient = omniaServerClient ?? throw new ArgumentNullException(nameof(omniaServerClient));
            this.diagnosticUnitDiagnosticCache = diagnosticUnitDiagnosticCache ?? throw new ArgumentNullException(nameof(diagnosticUnitDiagnosticCache));
            this.messageConverter = messageConverter ?? throw new ArgumentNullException(nameof(messageConverter));
            this.assetSender = assetSender ?? throw new ArgumentNullException(nameof(assetSender));
            this.statusMap = statusMap ?? throw new ArgumentNullException(nameof(statusMap));
            this.mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            this.serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// This method is called when the <see cref="T:Microsoft.Extensions.Hosting.IHostedService" /> starts.
        /// The implementation should return a task that represents
        /// the lifetime of the long running operation(s) being performed.
        /// </summary>
        /// <param name="cancellationToken">Triggered when <see cref="M:Microsoft.Extensions.Hosting.IHostedService.StopAsync(System.Threading.CancellationToken)" /> is called.</param>
        /// <returns>
        /// A <see cref="T:System.Threading.Tasks.Task" /> that represents the long running operations.
        /// </returns>
        /// <inheritdoc />
        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // When disabled, nothing is subscribed and no timer starts, so the service finishes at
            // once and never sends anything.
            if (!config.Enabled)
                return Task.CompletedTask;

            messageBroker.Name = GetType().Name;
            // The handler is attached before Subscribe, so messages that arrive right after
            // subscribing still reach it.
            messageBroker.MessageReceived += MessageBrokerMessageReceived;
            messageBroker.Subscribe(config.RequestAssetTopic);

            //Initilizes timer...
            StartTimer(config.Timer);

            return Task.CompletedTask;
        }

        private bool ValidateRequest(RequestType type, Asset requestAsset, out Exception ex)
        {
            ex = null;
            string message;
            if (!requestAsset.IsValid(type, out message))
            {
                ex = new ValidationException($"Invalid Asset: {message}.");
                return false;
            }

            // The store is looked up by ExternalKey, and a null result means the asset is absent.
            var currentAsset = statusMap.Asset.Get(requestAsset.ExternalKey);

            bool existAsset = (currentAsset != null);

            // Insert needs the key to be absent and Update needs it to be present; the ExternalKey
            // decides both.
            switch (type)
            {
                case RequestType.Insert:
                    if (existAsset) ex = new ValidationException($"Tries to insert value already exist: {requestAsset.ExternalKey}");
                    break;

                case RequestType.Update:
                    if (!existAsset) ex = new ValidationException($"Tries to update value that don't exist: {requestAsset.ExternalKey}");
                    break;

                // Any request type other than Insert or Update always fails validation.
                default:
                    ex = new NotImplementedException($"Invalid request {type}");
                    break;
            }

            // This is true only when no exception was set above. Callers read ex only when it is
            // false.
            return ex == null;
        }

        /// <summary>
        /// Message brokers message received.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MessageEventArgs"/> instance containing the event data.</param>
        private void MessageBrokerMessageReceived(object sender, MessageEventArgs e)
        {
            // Only Insert requests whose content is an AssetCollection are handled; every other
            // message is ignored without logging.
            if (e.Message is Request request && request.Content is AssetCollection assetCollection && request.Type == RequestType.Insert)
            {
                Logger.Info($"Processing {request}");

                foreach (Asset asset in assetCollection)
                {
                    // Only Tattile LPR camera assets go on; other assets in the same collection
                    // are skipped silently.
                    if (asset.DeviceKey == new DeviceKey(AssetType.LprCamera, "Tattile"))
                    {
                            // Validation runs against the shared status store, so an asset whose
                            // ExternalKey is already there is rejected and nothing is sent for it.
                            if (ValidateRequest(RequestType.Insert, asset, out Exception ex))
                            {
                                GetAssets();

                                // This is the cache list itself, not a copy, so the Add below also
                                // puts the requested asset into detectionUnitsCache until the next
                                // GetAssets replaces it.
                                List<Asset> assets = detectionUnitsCache;

                                assets.Add(asset);

                                // The mapped list is read by index alongside assets, so lpr[n]
                                // must correspond to assets[n] and the two counts must match.
                                List<LprAsset> lpr = this.mapper.Map<List<LprAsset>>(assets);

                                for (int n = 0; n < assets.Count; n++)
                                {
                                    // Each LprAsset gets its own parameter instance, so no
                                    // SimpleParameter is shared between assets.
                                    SimpleParameter param = new SimpleParameter();
                                    param.Key = "Detection unit type";
                                    param.Value = "Tattile";
                                    lpr[n].Parameters.Add(param);

                                    Logger.Debug($"[{n + 1}/{assets.Count}] Getting asset info of asset {assets[n].Uid}");
                                }

                                assetSender.SendLprAsset(lpr);
                            }
                            else
                            {
                                Logger.Warn($"Error procesing request {request.Type}. {ex.Message}");
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Called when the timer elapses.
        /// </summary>
        /// <remarks>
        /// This method is called in the thread of the timer.
        /// </remarks>
        /// <param name="state">The state.</param>
        protected override void OnTimerElapsed(object state)
        {
            // This runs on the timer thread, while the message handler also replaces and appends
            // to the same cache.
            GetAssets();

            var units = detectionUnitsCache;

            // When the store holds no Tattile cameras, the method returns early and sends no list
            // to the server.
            if (!units.Any())
            {
                Logger.Info($"No detector units found");
                return;
            }

            Logger.Info("Work has been started...");

            // Each camera is tagged with the detection unit type before the whole list is sent in
            // one call.
            List<LprAsset> lpr = this.mapper.Map<List<LprAsset>>(units);

            for (int n = 0; n < units.Count; n++)
            {
                SimpleParameter param = new SimpleParameter();
                param.Key = "Detection unit type";
                param.Value = "Tattile";
                lpr[n].Parameters.Add(param);

                Logger.Debug($"[{n + 1}/{units.Count}] Getting asset info of asset {units[n].Uid}");
            }

            assetSender.SendLprAsset(lpr);

            Logger.Info("Work done.");
        }

        private List<Asset> LoadDetectionUnits()
        {
            // ToList takes a snapshot, so later changes to the returned list never change what the
            // store enumerates.
            return statusMap.Asset.GetAll(new DeviceKey(AssetType.LprCamera, "Tattile")).ToList();
        }

        private void GetAssets()
        {
            // Clear empties the previous list instance, so any code still holding that reference
            // sees it empty. Reassigning then puts a fresh list in the field.
            detectionUnitsCache.Clear();

            detectionUnitsCache = LoadDetectionUnits();
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // The base class is disposed first, and the broker is disposed only on explicit
            // disposal, not from a finalizer path.
            base.Dispose(disposing);

            if (disposing)
            {
                messageBroker?.Dispose();
            }
        }

        #endregion Methods
    }
}
