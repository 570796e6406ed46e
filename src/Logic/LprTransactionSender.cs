/*
 * Sends plate reads, violations and LPR assets to topics on the primary message broker, and sends
 * LPR transactions to the MOI broker. Each transaction is converted into a lite form and a full
 * form, and each form is sent to its own set of topics. If a send to a topic fails, the model is
 * kept in the matching repository as a backup. The MOI broker is resolved on first use, and
 * Dispose releases both brokers.
 */
namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic
{
    using Braroro.Elvovia.Libs.DependencyInjection;
    using Braroro.Elvovia.TC.Libs.Abstractions.DataPersistence;
    using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
    using Braroro.Elvovia.TC.Libs.DataModels;
    using Braroro.Elvovia.TC.Libs.Messaging;
    using Braroro.Elvovia.TC.Omnia.TattileAdapter.Config;
    using Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel;
    using System;
    using System.Text;

    /// <summary>
    /// Represents the lpt transaction sender.
    /// </summary>
    public class LprTransactionSender : ILprTransactionSender, IDisposable
    {
        /// <summary>
        /// Primary broker, used for plate reads, violations and LPR assets.
        /// </summary>
        private readonly IMessageBroker messageBroker;
        private readonly IDependencyResolver dependencyResolver;
        private readonly IMeasurementTaskConfig config;
        /// <summary>
        /// Backup store for lite transactions that a MOI topic refused.
        /// </summary>
        private readonly IRepository<LprTransactionLite> liteRepository;
        private readonly IRepository<LprTransactionFull> fullRepository;
        /// <summary>
        /// Guards Dispose so its body runs at most once.
        /// </summary>
        private bool disposed;
        private IMessageBroker messageBrokerMoi;

        /// <summary>
        /// Resolves the MOI broker from MoiClientConfiguration on first access and caches it in
        /// messageBrokerMoi, so later sends reuse the same instance.
        /// </summary>
        private IMessageBroker MessageBrokerMoi => this.messageBrokerMoi ?? (this.messageBrokerMoi = this.dependencyResolver.ResolveMessageBroker(this.config.MoiClientConfiguration));

        /// <summary>
        /// Initializes a new instance of the <see cref="LprTransactionSender"/> class.
        /// </summary>
        /// <param name="messageBroker">The messageBroker param.</param>
        /// <param name="dependencyResolver">The dependencyResolver param.</param>
        /// <param name="liteRepository">The liteRepository param.</param>
        /// <param name="fullRepository">The fullRepository param.</param>
        /// <param name="config">The config param.</param>
        public LprTransactionSender(IMessageBroker messageBroker, IDependencyResolver dependencyResolver, IRepository<LprTransactionLite> liteRepository, IRepository<LprTransactionFull> fullRepository, IMeasurementTaskConfig config)
        {
            this.messageBroker = messageBroker ?? throw new ArgumentNullException(nameof(messageBroker));
            this.dependencyResolver = dependencyResolver ?? throw new ArgumentNullException(nameof(dependencyResolver));
            this.liteRepository = liteRepository ?? throw new ArgumentNullException(nameof(liteRepository));
            this.fullRepository = fullRepository ?? throw new ArgumentNullException(nameof(fullRepository));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="LprTransactionSender"/> class.
        /// </summary>
        ~LprTransactionSender()
        {
            // Passing false skips disposing the brokers and only sets the disposed flag.
            this.Dispose(false);
        }

        /// <inheritdoc/>
        public void SendLprAssetCollection(Measurement measurement)
        {
            // A null topic turns this output off, and the method returns without logging.
            if (this.config.OutcomingPlateReadQueue == null)
            {
                return;
            }

            Logger.Info($"Sending plate read to topic {this.config.OutcomingPlateReadQueue}");

            // A refused plate read is only logged and is not backed up, unlike a transaction.
            if (!this.messageBroker.Send(this.config.OutcomingPlateReadQueue, new MeasurementCollection(measurement)))
            {
                Logger.Info($"Plate read not sent.");
            }
        }

        /// <summary>
        /// Sends <see cref="LprAsset"/> to the MOI adapter.
        /// </summary>
        /// <param name="asset">Lpr assets to be sent.</param>
        public void SendLprAsset(LprAsset asset)
        {
            // A null LPRAsset topic turns asset sending off.
            if (this.config.LPRAsset == null)
            {
                return;
            }

            Logger.Info($"Sending lpr asset to topic LPR Asset");

            if (!this.messageBroker.Send(this.config.LPRAsset, new LprAssetCollection(asset)))
            {
                Logger.Info($"lpr asset not sent.");
            }
        }

        /// <inheritdoc/>
        public void SendViolation(Measurement measurement)
        {
            if (this.config.OutcomingViolationQueue == null)
            {
                return;
            }

            // As with plate reads, a refused violation is logged and then dropped.
            if (this.messageBroker.Send(this.config.OutcomingViolationQueue, new MeasurementCollection(measurement)))
            {
                Logger.Info($"Violation sent to topic {this.config.OutcomingViolationQueue}");
            }
            else
            {
                Logger.Info($"Violation not sent.");
            }
        }

        /// <inheritdoc/>
        public bool SendTransaction(LprTransaction lpr)
        {
            // check measurement
            if (!lpr.IsValid(out var exc) && exc != null)
            {
                // A model that reports invalid but gives no exception still goes on to be sent.
                Logger.Warn($"LPR Transaction model is invalid {exc.Data}");
                return false;
            }

            // The lite form is sent before the full form. Each form catches and logs its own
            // errors, so a failure in one never stops the other. The method returns false when
            // either form failed with an error, so was neither sent nor backed up.
            var liteHandled = this.SendTransaction(lpr, this.liteRepository);
            // The full form is still attempted when the lite form returned false.
            var fullHandled = this.SendTransaction(lpr, this.fullRepository);

            return liteHandled && fullHandled;
        }

        /// <summary>
        /// The constraint means LprTransactionFull derives from LprTransactionLite, so one method
        /// serves both repositories.
        /// </summary>
        private bool SendTransaction<T>(LprTransaction lpr, IRepository<T> repository)
            where T : LprTransactionLite
        {
            try
            {
                T model = lpr.ToLprTransaction<T>();
                var serializedModel = Newtonsoft.Json.JsonConvert.SerializeObject(model);
                // The size is the UTF-8 byte count of the JSON, and 1048576 is 1024 × 1024. An
                // oversized model only triggers a warning and is still sent.
                int size = Encoding.UTF8.GetByteCount(serializedModel);
                if (size > 1048576)
                {
                    Logger.Warn($"transaction {model.TransactionId} from camera {model.CameraId} -- lisencse plate: {model.PlateNumber} - data model bytes size more than 1 MB");
                }

                // A failed send adds the model once per refusing topic. For example, two refusing
                // topics store two copies of the same transaction.
                foreach (var topic in this.config.GetLprTransactionTopics<T>())
                {
                    if (this.MessageBrokerMoi.Send(topic, model))
                    {
                        Logger.Info($"topic: {topic} - {model.TransactionId} from camera {model.CameraId} sent succesfully. -- lisencse plate: {model.PlateNumber} - data model bytes size {size}");
                    }
                    else
                    {
                        repository.Add(model);
                        Logger.Warn($"{typeof(T).Name} with {model.PlateNumber} from camera {model.CameraId} not sent. Backup - data model bytes size {size}");
                    }
                }

                // Returns true even when every topic refused the model, because a backup counts as
                // handled.
                return true;
            }
            catch (Exception exc)
            {
                // Covers exceptions from conversion, serialization, MOI broker resolution or the
                // repository Add. Any topics after the failing one are skipped.
                Logger.Warn($"Error send {typeof(T).Name}. Camera Id:{lpr.CameraId}", exc);
                return false;
            }
        }

        /// <summary>
        /// Implementing iDisposable.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // The finalizer is no longer needed once the brokers have been released.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose method.
        /// </summary>
        /// <param name="disposing">The disposing param.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                this.messageBroker.Dispose();
                // The null-conditional call is needed because the MOI broker stays null until the
                // first transaction send.
                this.messageBrokerMoi?.Dispose();
            }

            // Set on both the Dispose and the finalizer paths.
            this.disposed = true;
        }
    }
}
