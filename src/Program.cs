/*
 * Builds and runs a generic host. First it registers, from this assembly, every settings class
 * marked with ConfigSection, and then the messaging, storage, alarm and helper services and the
 * adapter's logic classes. Most of these are singletons. Last come the four hosted tasks the host
 * runs. Every message broker is built by one shared DependencyResolver instance. The Kafka brokers
 * all use the same "Kafka" section, and the asset sender's broker is built from its own settings.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.Encryption;
using Braroro.Elvovia.Libs.Net.Ftp;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.DataPersistence;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging.Kafka.Config;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.AlarmManagerClient;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Config;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Encryption;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Rest;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter
{
    /// <summary>
    /// Starts the adapter: a generic host running the measurement, measurement recovery, diagnostic
    /// and asset inventory tasks.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Run blocks until the host shuts down, and the host stops the hosted services on the
            // way out.
            CreateHostBuilder(args).Build().Run();
        }

        /// <summary>
        /// The host, with appsettings.json from the program's folder (then the environment and the
        /// command line, e.g. --Cameras:PortOnListening=5001) and the adapter's services.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                       .UseContentRoot(AppContext.BaseDirectory)
                       .ConfigureServices((context, services) => ConfigureServices(context.Configuration, services));
        }

        private static void ConfigureServices(IConfiguration configuration, IServiceCollection services)
        {
            // Each settings class is bound from the section its ConfigSection names, under its interfaces.
            foreach (var type in typeof(Program).Assembly.GetTypes())
            {
                var section = type.GetCustomAttribute<ConfigSectionAttribute>();
                if (section == null)
                {
                    continue;
                }

                // When the section is missing, Get returns null and a default instance is used.
                // Such a class then needs a public parameterless constructor, or Activator throws
                // at startup.
                var settings = configuration.GetSection(section.Name).Get(type) ?? Activator.CreateInstance(type);
                // The one settings object is registered under each of its interfaces, so all
                // consumers share it. A marked class that implements no interface ends up
                // registered under nothing.
                foreach (var contract in type.GetInterfaces())
                {
                    services.AddSingleton(contract, settings);
                }
            }

            // Stand-ins from stubs/ for Kafka (topic files), the asset registry, the alarm manager,
            // the repositories and the company libraries.
            var resolver = new DependencyResolver();
            // This is null when there is no "Kafka" section, and it is passed on as it is.
            var kafka = configuration.GetSection("Kafka").Get<KafkaConfiguration>();
            var repositoryFolder = configuration["Repository:Folder"];
            services.AddSingleton<IDependencyResolver>(resolver);
            // Transient, so each consumer gets its own broker from the resolver. MeasurementTask
            // disposes the broker it receives, which depends on that broker not being shared.
            services.AddTransient(_ => resolver.ResolveMessageBroker(kafka));
            services.AddSingleton<IStatusMap>(new FileStatusMap(configuration["StatusMap:AssetsFile"]));
            // The alarm client builds a second broker of its own from the same Kafka settings, on
            // first resolve.
            services.AddSingleton<IAlarmManagerClient>(_ => new LocalAlarmManagerClient(resolver.ResolveMessageBroker(kafka), configuration["AlarmManager:StateFile"]));
            // All three repositories are given the same folder.
            services.AddSingleton<IRepository<Transit>>(new FileRepository<Transit>(repositoryFolder));
            services.AddSingleton<IRepository<LprTransactionLite>>(new FileRepository<LprTransactionLite>(repositoryFolder));
            services.AddSingleton<IRepository<LprTransactionFull>>(new FileRepository<LprTransactionFull>(repositoryFolder));
            services.AddSingleton<IFtpClient, FtpClient>();
            services.AddSingleton<IAESEncryption, AESEncryption>();
            services.AddSingleton<IMapperResolver, MapperResolver>();
            services.AddSingleton<IJsonSerializer, JsonSerializer>();

            services.AddSingleton<ICamerasListener, CamerasListener>();
            services.AddSingleton<IDetectorsCache, DetectorsCache>();
            services.AddSingleton<IImageDownloader, ImageDownloader>();
            services.AddSingleton<IAES, AES>();
            services.AddSingleton<IImageProcessor, ImageProcessor>();
            services.AddSingleton<IPlateProcessor, PlateProcessor>();
            services.AddSingleton<IMessageConverter, MessageConverter>();
            services.AddSingleton<ILprTransactionSender, LprTransactionSender>();
            services.AddSingleton<IAlarmCache, AlarmCache>();
            // IAssetInventoryConfig comes from the attribute loop above, so that class must carry
            // ConfigSection and implement this interface, or GetRequiredService throws on first
            // resolve.
            services.AddSingleton<IAssetSender>(provider =>
            {
                var config = provider.GetRequiredService<IAssetInventoryConfig>();
                return new AssetSender(resolver.ResolveMessageBroker(config.MoiClientConfiguration), resolver, config);
            });
            services.AddSingleton<IOmniaServerRestClient, OmniaServerRestClient>();
            // One dictionary, registered under its concrete type, so every class that asks for
            // exactly this type shares the same statuses.
            services.AddSingleton(new ConcurrentDictionary<string, WellKnownDetectionUnitStatusType>());

            // The host starts hosted services in the order they are registered.
            services.AddHostedService<MeasurementTask>();
            services.AddHostedService<MeasurementRecoveryTask>();
            services.AddHostedService<DiagnosticTask>();
            services.AddHostedService<AssetInventory>();
        }
    }
}
