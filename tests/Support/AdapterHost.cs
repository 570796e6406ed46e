/*
 * Builds the adapter through Program.CreateHostBuilder inside a temporary folder owned by each
 * instance. The command-line settings point every file-based dependency (topics, MOI, registry,
 * repository and alarm state) into that folder and shorten the periodic task timers. Build writes
 * the registry file before composing the host, StartAsync also starts it, and Get works only once
 * Build has run. Read and WaitFor poll the JSON-lines topic files, and disposal stops the host and
 * then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Tests
{
    /// <summary>
    /// The adapter as Program composes it, on src/appsettings.json with its own free port, folders
    /// for the stand-ins and registry file, and timers of a second.
    /// </summary>
    internal sealed class AdapterHost : IAsyncDisposable
    {
        public AdapterHost( string folder = null )
        {
            // Without an argument a new temporary directory is created; a given folder is used as
            // it is and is still deleted on disposal.
            Folder = folder ?? Directory.CreateTempSubdirectory( "tattile-" ).FullName;
        }

        public string Folder { get; }
        /// <summary>
        /// Chosen once for each instance and passed as Cameras:PortOnListening, so each host's
        /// camera listener gets its own port.
        /// </summary>
        public int Port { get; } = FreePort();
        public IHost Host { get; private set; }
        public string Topics => Path.Combine( Folder, "topics" );
        public string Moi => Path.Combine( Folder, "moi" );
        public string Repository => Path.Combine( Folder, "repository" );

        /// <summary>The sample registry of stubs/assets.json, with the camera detection unit at the given address.</summary>
        public static List<Asset> Registry( string unitAddress = "127.0.0.1" )
        {
            var assets = JsonConvert.DeserializeObject<List<Asset>>( File.ReadAllText( Path.Combine( AppContext.BaseDirectory, "assets.json" ) ) );
            // Only DU1's IP_ADDRESS is rewritten. Single throws if the file has no such unit or
            // parameter, or more than one.
            assets.Single( a => a.Uid == "DU1" ).Parameters.Single( p => p.Key == "IP_ADDRESS" ).Value = unitAddress;
            return assets;
        }

        public IHost Build( IEnumerable<Asset> registry = null, params string[] settings )
        {
            var assetsFile = Path.Combine( Folder, "assets.json" );
            // A null registry means the sample registry. The file is written before the host is
            // built so the adapter finds it at start-up.
            File.WriteAllText( assetsFile, JsonConvert.SerializeObject( registry ?? Registry() ) );
            var args = new[]
            {
                $"--Cameras:PortOnListening={Port}",
                $"--Kafka:Folder={Topics}",
                $"--MeasurementTask:MoiClientConfiguration:Folder={Moi}",
                $"--AssetInventory:MoiClientConfiguration:Folder={Moi}",
                $"--StatusMap:AssetsFile={assetsFile}",
                $"--Repository:Folder={Repository}",
                $"--AlarmManager:StateFile={Path.Combine( Folder, "alarms.json" )}",
            };
            // Each of the four tasks first runs half a second after start and then repeats every
            // second.
            var timers = new[] { "MeasurementTask", "MeasurementRecoveryTask", "DiagnosticTask", "AssetInventory" }
                .SelectMany( task => new[] { $"--{task}:Timer:DueTime=00:00:00.500", $"--{task}:Timer:Interval=00:00:01" } );
            // Extra settings are appended last so they override the ones above, because a later
            // value for the same command-line key wins.
            return Host = Program.CreateHostBuilder( args.Concat( timers ).Concat( settings ).ToArray() ).Build();
        }

        public async Task<AdapterHost> StartAsync( IEnumerable<Asset> registry = null, params string[] settings )
        {
            await Build( registry, settings ).StartAsync();
            return this;
        }

        /// <summary>
        /// Throws until Build has set Host.
        /// </summary>
        public T Get<T>() => Host.Services.GetRequiredService<T>();

        /// <summary>The messages of type T on a topic file.</summary>
        public static List<T> Read<T>( string folder, string topic )
        {
            var file = Path.Combine( folder, topic + ".jsonl" );
            // Each line is deserialized with the broker's settings and kept only if it is a T, so
            // a topic that mixes message types yields only the requested ones. A missing file
            // gives an empty list.
            return File.Exists( file )
                ? File.ReadAllLines( file ).Select( line => JsonConvert.DeserializeObject( line, FileMessageBroker.Settings ) ).OfType<T>().ToList()
                : new List<T>();
        }

        /// <summary>Waits until the topic's messages of type T fulfil the condition (by default: there is one).</summary>
        public static async Task<List<T>> WaitFor<T>( string folder, string topic, Func<List<T>, bool> done = null )
        {
            // 150 tries 100 ms apart, about 15 seconds in total, before TimeoutException.
            for ( var tries = 0; tries < 150; tries++ )
            {
                var messages = Read<T>( folder, topic );
                // Without a condition, any message of type T ends the wait.
                if ( done?.Invoke( messages ) ?? messages.Any() )
                {
                    return messages;
                }

                await Task.Delay( 100 );
            }

            throw new TimeoutException( $"{topic}: no {typeof( T ).Name} as expected" );
        }

        public static async Task WaitUntil( Func<bool> done )
        {
            // Same budget of about 15 seconds, but the final check fails through xUnit's Assert
            // instead of a timeout.
            for ( var tries = 0; tries < 150 && !done(); tries++ )
            {
                await Task.Delay( 100 );
            }

            Xunit.Assert.True( done() );
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system pick a free loopback port, which is read back and
            // released for the adapter to bind.
            var listener = new TcpListener( IPAddress.Loopback, 0 );
            listener.Start();
            var port = ( (IPEndPoint)listener.LocalEndpoint ).Port;
            listener.Stop();
            return port;
        }

        public async Task StopAsync()
        {
            // Host is cleared afterwards, so a second StopAsync, or DisposeAsync after StopAsync,
            // does nothing more.
            if ( Host != null )
            {
                await Host.StopAsync();
                Host.Dispose();
                Host = null;
            }
        }

        public async ValueTask DisposeAsync()
        {
            await StopAsync();
            // The folder is removed with everything in it, including the registry and topic files.
            if ( Directory.Exists( Folder ) )
            {
                Directory.Delete( Folder, true );
            }
        }
    }
}
