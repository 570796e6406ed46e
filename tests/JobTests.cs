/*
 * Exercises the adapter's jobs through the composition that AdapterHost builds, with camera
 * records written over TCP and results read back from the JSON-lines topic files of the file
 * broker under the host's Topics and Moi folders. Tests that need the whole adapter call
 * StartAsync; tests of one service call Build and fetch that service with Get. Failed sends are
 * forced by creating a directory where a topic or repository file would be written, so the append
 * fails and the broker's Send returns false. Command-line style arguments override configuration
 * per test, such as disabling a task or delaying a timer.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.DataPersistence;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Messaging.Kafka.Config;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Config;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Rest;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;
using static Braroro.Elvovia.TC.Omnia.TattileAdapter.Tests.AdapterHost;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Tests
{
    /// <summary>
    /// One test for each job of the adapter, through the composition of Program.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Adds the first sample's value of every measurement for the detector across all
        /// collections; two collections each holding one DU1-LANE1 measurement of value 1 give 2.
        /// The values are cast to string or byte[] in other tests, so Convert.ToInt32 is used to
        /// accept whatever numeric type this one holds.
        /// </summary>
        private static int Count( MeasurementCollection[] collections, string detector ) =>
            collections.SelectMany( c => c ).Where( m => m.AssociatedAsset == detector ).Sum( m => Convert.ToInt32( m.Samples[0].Value ) );

        [Fact]
        public async Task Start_RunsTheFourTasksAndListensForCameras()
        {
            await using var adapter = await new AdapterHost().StartAsync();

            // The order of the registered hosted services is asserted as well as their names, so
            // reordering the registrations fails this test.
            var tasks = adapter.Host.Services.GetServices<IHostedService>().Select( s => s.GetType().Name ).ToArray();
            Assert.Equal( new[] { "MeasurementTask", "MeasurementRecoveryTask", "DiagnosticTask", "AssetInventory" }, tasks );
            using var camera = await Camera.ConnectAsync( adapter.Port );
            Assert.True( camera.Connected );
            // Waiting on both topics shows the diagnostic and inventory jobs each ran once after
            // start-up.
            await WaitFor<DiagnosticStatusCollection>( adapter.Topics, "DiagnosticStatus" );
            await WaitFor<LprAssetCollection>( adapter.Moi, "LPRAsset" );
        }

        [Fact]
        public async Task CameraRecords_AreDecodedByCode_AndAnOversizedRecordDropsOnlyItsConnection()
        {
            await using var adapter = new AdapterHost();
            // Build without StartAsync runs no hosted service, so the listener is started directly
            // and every decoded record lands in the collection.
            adapter.Build();
            var codes = adapter.Get<ICamerasConfig>().Codes;
            var listener = adapter.Get<ICamerasListener>();
            var messages = new BlockingCollection<MessageData>();
            using var stop = new CancellationTokenSource();
            var listening = listener.StartAsync( messages.Add, stop.Token );

            // Each connection uses its own loopback source address, so the Address field shows
            // which connection a record came from.
            using var good = await Camera.ConnectAsync( adapter.Port, "127.0.0.2" );
            // Code 9999 is not one of the configured codes; the assertions below show the known
            // fields around it still decode.
            await good.GetStream().WriteAsync( Camera.Record( Camera.Text( codes.PlateString, "AB123CD" ), (9999, new byte[] { 1, 2, 3, 4, 5 } ),
                                                              Camera.Number( codes.LaneId, 2 ), Camera.Text( codes.Date, "2026-12-13" ),
                                                              Camera.Number( codes.In3Duration, 40 ), (codes.ImageOcr, new byte[] { 7, 7, 7, 7 }) ) );
            Assert.True( messages.TryTake( out var first, 5000 ) );
            Assert.Equal( ("127.0.0.2", "AB123CD", 2, "2026-12-13", 40), (first.Address, first.PlateString, first.LaneId, first.Date, first.In3Duration) );
            Assert.Equal( new byte[] { 7, 7, 7, 7 }, first.ImageOcr );

            using var bad = await Camera.ConnectAsync( adapter.Port, "127.0.0.3" );
            // A 24-byte buffer whose int at offset 20 is 10 * 1024 * 1024 + 1 = 10,485,761,
            // written in the machine's byte order, one byte over 10 MiB.
            var oversized = new byte[24];
            BitConverter.GetBytes( 10 * 1024 * 1024 + 1 ).CopyTo( oversized, 20 );
            await bad.GetStream().WriteAsync( oversized );
            // A read of 0 bytes means the adapter closed this connection; WaitAsync throws if that
            // takes longer than 5 seconds.
            Assert.Equal( 0, await bad.GetStream().ReadAsync( new byte[1] ).AsTask().WaitAsync( TimeSpan.FromSeconds( 5 ) ) );

            // The first connection must still deliver after the oversized one was dropped, so a
            // bad record costs only its own connection.
            await good.GetStream().WriteAsync( Camera.Record( Camera.Text( codes.PlateString, "ZZ999ZZ" ) ) );
            Assert.True( messages.TryTake( out var second, 5000 ) );
            Assert.Equal( "ZZ999ZZ", second.PlateString );
            stop.Cancel();
            ( (IDisposable)listener ).Dispose();
            // Awaiting the listening task after cancelling and disposing checks that it ends
            // rather than leaving it running.
            await listening;
        }

        [Fact]
        public async Task PlateRecord_IsSentAsLiteAndFullTransactionsToTheMoi()
        {
            // The override turns off one MeasurementTask setting, so the test reads the lite and
            // full transactions on the MOI folder.
            await using var adapter = await new AdapterHost().StartAsync( null, "--MeasurementTask:LprAssetCollection=false" );

            await Camera.SendAsync( adapter.Port, Camera.FullRecord( adapter.Get<ICamerasConfig>().Codes ) );

            var lite = ( await WaitFor<LprTransactionLite>( adapter.Moi, "LPRTransactionLite" ) ).Single();
            var full = ( await WaitFor<LprTransactionFull>( adapter.Moi, "LPRTransactionFull" ) ).Single();
            Assert.Equal( typeof( LprTransactionLite ), lite.GetType() );
            Assert.Equal( ("101", Camera.Plate, "ITA"), (lite.CameraId, Camera.DecryptText( lite.PlateNumber ), lite.PlateCountry) );
            // The record's date is local time and the full transaction carries it converted to
            // UTC, so both sides are built from the same local value.
            Assert.Equal( new DateTime( 2026, 12, 13, 8, 9, 10, 11 ).ToUniversalTime(), full.DetectionDateTime );
            Assert.Equal( Camera.OcrImage( Camera.Plate ), Camera.Decrypt( full.PlateImage ) );
            Assert.Equal( Camera.ContextImage, Camera.Decrypt( full.OverviewImage ) );
        }

        [Fact]
        public async Task PlateTransaction_WithoutCameraIdIsRefused_AndAFailedSendIsBackedUp_ElseReported()
        {
            await using var adapter = new AdapterHost();
            adapter.Build();
            var sender = adapter.Get<ILprTransactionSender>();
            // CameraId is left unset so that the first send is refused.
            var lpr = new LprTransaction { PlateNumber = "plate", TransactionId = "T1", DetectionDateTime = DateTime.Now };

            Assert.False( sender.SendTransaction( lpr ) );
            // The broker creates its folder before the first append, so an absent Moi folder
            // proves nothing was sent.
            Assert.False( Directory.Exists( adapter.Moi ) );

            // A directory named like the lite topic file makes only the lite send fail while the
            // full one still appends.
            Directory.CreateDirectory( Path.Combine( adapter.Moi, "LPRTransactionLite.jsonl" ) );
            lpr.CameraId = "101";
            // The send still reports true because the failed lite transaction is backed up in its
            // repository, while the full one is sent and not stored.
            Assert.True( sender.SendTransaction( lpr ) );
            Assert.Equal( "T1", Assert.Single( adapter.Get<IRepository<LprTransactionLite>>().GetAll() ).TransactionId );
            Assert.Empty( adapter.Get<IRepository<LprTransactionFull>>().GetAll() );
            Assert.Single( Read<LprTransactionFull>( adapter.Moi, "LPRTransactionFull" ) );
            File.Delete( Path.Combine( adapter.Repository, "LprTransactionLite.json" ) );
            // Replacing the repository file with a directory makes the backup fail too, and only
            // then does the send report false.
            Directory.CreateDirectory( Path.Combine( adapter.Repository, "LprTransactionLite.json" ) );
            Assert.False( sender.SendTransaction( lpr ) );
        }

        [Fact]
        public async Task PlateRecord_IsSentAsASaltedPlateRead()
        {
            await using var adapter = await new AdapterHost().StartAsync();

            await Camera.SendAsync( adapter.Port, Camera.Record( Camera.Text( adapter.Get<ICamerasConfig>().Codes.PlateString, Camera.Plate ) ) );

            var read = ( await WaitFor<MeasurementCollection>( adapter.Topics, "PlateReads" ) ).Single().Single();
            Assert.Equal( (MeasurementType.LicensePlateReadingEvent, "LPR1"), (read.Type, read.AssociatedAsset) );
            // The sample carries a hashed plate, and the processor's reverse lookup must give back
            // the original plate text.
            Assert.Equal( Camera.Plate, adapter.Get<IPlateProcessor>().GetPlateReadFromPlateHash( (string)read.Samples.Single().Value ) );
        }

        [Fact]
        public async Task RecordWithAViolationInput_IsSentAsAViolationWithThePlateFromTheOcrImage()
        {
            await using var adapter = await new AdapterHost().StartAsync();

            // With no plate field but a violation input of 40, the plate text has to come from the
            // OCR image.
            await Camera.SendAsync( adapter.Port, Camera.FullRecord( adapter.Get<ICamerasConfig>().Codes, plate: null, violation: 40 ) );

            var violation = ( await WaitFor<MeasurementCollection>( adapter.Topics, "Violations" ) ).Single().Single();
            Assert.Equal( (MeasurementType.TrafficSurveillance, "DU1"), (violation.Type, violation.AssociatedAsset) );
            // The sample order is part of the message: plate text, plate image, then context
            // image.
            Assert.Equal( new[] { SampleType.LicensePlateText, SampleType.LicensePlateImage, SampleType.ContextImage }, violation.Samples.Select( s => s.Type.Type ) );
            Assert.NotEmpty( (string)violation.Samples[0].Value );
            Assert.Equal( Camera.OcrImage( Camera.Plate ), Camera.Decrypt( (byte[])violation.Samples[1].Value ) );
            Assert.Equal( Camera.ContextImage, Camera.Decrypt( (byte[])violation.Samples[2].Value ) );
            // The violation path writes no lite transaction to the MOI folder.
            Assert.Empty( Read<LprTransactionLite>( adapter.Moi, "LPRTransactionLite" ) );
        }

        [Fact]
        public async Task Records_AreCountedPerLaneDetectorEachPeriod()
        {
            await using var adapter = await new AdapterHost().StartAsync();
            var codes = adapter.Get<ICamerasConfig>().Codes;

            // Lanes 1, 1, 2 and 7 are sent as four records, so lane 1 should count 2 and lane 2
            // should count 1.
            await Camera.SendAsync( adapter.Port, new[] { 1, 1, 2, 7 }.Select( lane => Camera.Record( Camera.Number( codes.LaneId, lane ) ) ).ToArray() );

            // Counts may be split over several periods, so the wait lasts until lane 1 reaches 2
            // across all collections read so far.
            var counts = await WaitFor<MeasurementCollection>( adapter.Topics, "Measurements", m => Count( m.ToArray(), "DU1-LANE1" ) == 2 );
            Assert.Equal( 1, Count( counts.ToArray(), "DU1-LANE2" ) );
            Assert.All( counts.SelectMany( c => c ), m => Assert.Equal( (MeasurementType.Counter, 300), (m.Type, m.Samples[0].Period) ) );
        }

        [Fact]
        public async Task Counts_ThatCannotBeSent_AreStoredAsTransits()
        {
            await using var adapter = new AdapterHost();
            // A directory in place of the Measurements topic file makes every count send fail,
            // which should push the counts into the transit repository.
            Directory.CreateDirectory( Path.Combine( adapter.Topics, "Measurements.jsonl" ) );
            await adapter.StartAsync();

            await Camera.SendAsync( adapter.Port, Camera.Record( Camera.Number( adapter.Get<ICamerasConfig>().Codes.LaneId, 2 ) ) );

            var stored = adapter.Get<IRepository<Transit>>();
            await WaitUntil( () => stored.GetAll().Any() );
            var transit = Assert.Single( stored.GetAll() );
            // The stored transit keeps the record's lane 2 and detection unit 1, plus a
            // measurement time.
            Assert.Equal( (2, 1), (transit.LaneId, transit.DetectionUnitId) );
            Assert.NotEqual( default, transit.MeasurementTime );
        }

        [Fact]
        public async Task StoredTransits_AreResentAsCounts_AndDeletedOnceSent()
        {
            await using var adapter = new AdapterHost();
            // The transits are written before start-up into the repository folder the host will
            // read.
            var stored = new FileRepository<Transit>( adapter.Repository );
            var endPeriod = new DateTime( 2026, 12, 13, 8, 0, 0 );
            // Unit 1 has two transits on lane 1 and one on lane 2; unit 99 is expected to stay
            // stored, unsent.
            foreach ( var (lane, unit) in new[] { (1, 1), (1, 1), (2, 1), (1, 99) } )
            {
                stored.Add( new Transit { LaneId = lane, DetectionUnitId = unit, MeasurementTime = endPeriod } );
            }

            // Disabling MeasurementTask leaves the recovery task as the only sender of counts.
            await adapter.StartAsync( null, "--MeasurementTask:Enabled=false" );

            var counts = await WaitFor<MeasurementCollection>( adapter.Topics, "Measurements" );
            Assert.Equal( (2, 1), (Count( counts.ToArray(), "DU1-LANE1" ), Count( counts.ToArray(), "DU1-LANE2" )) );
            // The resent count keeps the stored measurement time as its sample time.
            Assert.Equal( endPeriod, counts[0][0].Samples[0].SampleTime );
            await WaitUntil( () => stored.GetAll().Count() == 1 );
            Assert.Equal( 99, stored.GetAll().Single().DetectionUnitId );
        }

        [Fact]
        public async Task UnreachableUnit_IsReportedOffWithAnAlarm_ThatClosesWhenItAnswersAgain()
        {
            await using var unreachable = await new AdapterHost().StartAsync( Registry( "0.0.0.1" ) );

            var statuses = await WaitFor<DiagnosticStatusCollection>( unreachable.Topics, "DiagnosticStatus", s => s.Count >= 3 );
            Assert.Equal( new[] { ("DU1", (int)WellKnownDetectionUnitStatusType.TrafficOff), ("DU1-LANE1", (int)WellKnownTrafficDetectorStatusType.Offline),
                                  ("DU1-LANE2", (int)WellKnownTrafficDetectorStatusType.Offline) },
                          statuses.Take( 3 ).Select( s => (s.Items[0].AssociatedAsset, s.Items[0].Status) ) );
            var opened = ( await WaitFor<AlarmCollection>( unreachable.Topics, "Alarms" ) ).Single().Single();
            Assert.Equal( ("DU1", "DIAGNOSTIC", null, "TrafficOff"), (opened.AssociatedAsset, opened.Code, opened.EndTime, opened.Parameters[0].Value) );
            Assert.All( statuses, s => Assert.Equal( DateTimeKind.Utc, s.Items[0].StatusTime.Kind ) );
            await unreachable.StopAsync();

            // The second host reuses the first host's folder, so it sees the alarm opened before
            // and must close that same alarm.
            await using var answering = await new AdapterHost( unreachable.Folder ).StartAsync();
            var alarms = await WaitFor<AlarmCollection>( answering.Topics, "Alarms", a => a.Count == 2 );
            var closed = alarms[1].Single();
            // The second AlarmCollection on the topic is the close: same Uid as the opened alarm,
            // now with an end time.
            Assert.Equal( (opened.Uid, true), (closed.Uid, closed.EndTime.HasValue) );
            Assert.Contains( Read<DiagnosticStatusCollection>( answering.Topics, "DiagnosticStatus" ),
                             s => s.Items[0].AssociatedAsset == "DU1" && s.Items[0].Status == (int)WellKnownDetectionUnitStatusType.TrafficOn );
        }

        [Fact]
        public async Task Inventory_SendsTheTattileLprCamerasToTheMoi()
        {
            await using var adapter = await new AdapterHost().StartAsync();

            var camera = ( await WaitFor<LprAssetCollection>( adapter.Moi, "LPRAsset" ) ).First().Single();
            Assert.Equal( "CAM1", camera.Uid );
            Assert.Contains( camera.Parameters, p => p.Key == "Detection unit type" && p.Value == "Tattile" );
        }

        [Fact]
        public async Task InsertRequest_SendsTheInventoryWithTheNewCamera_AndRefusesAKnownExternalKey()
        {
            // Delaying the inventory timer's first run by an hour keeps the scheduled inventory
            // off the LPRAsset topic, so the one collection there comes from a request.
            await using var adapter = await new AdapterHost().StartAsync( null, "--AssetInventory:Timer:DueTime=01:00:00" );
            // A separate broker on the same Topics folder appends to the file the adapter reads;
            // subscription delivers only lines appended after it, so the requests are sent once
            // the host has started.
            var broker = new DependencyResolver().ResolveMessageBroker( new KafkaConfiguration { Folder = adapter.Topics } );
            Request Insert( string uid, string externalKey ) => new Request
            {
                Type = RequestType.Insert,
                Content = new AssetCollection { new Asset { Uid = uid, ExternalKey = externalKey, Type = AssetType.LprCamera, DeviceKey = new DeviceKey( AssetType.LprCamera, "Tattile" ) } },
            };

            // External key CAM-1 is expected to be known already, so the CAM9 request is refused
            // and never appears in the inventory.
            Assert.True( broker.Send( "AssetRequests", Insert( "CAM9", "CAM-1" ) ) );
            Assert.True( broker.Send( "AssetRequests", Insert( "CAM2", "CAM-2" ) ) );

            var sent = ( await WaitFor<LprAssetCollection>( adapter.Moi, "LPRAsset" ) ).Single();
            // The accepted request makes the inventory send the known camera plus the new one.
            Assert.Equal( new[] { "CAM1", "CAM2" }, sent.Select( a => a.Uid ) );
            Assert.All( sent, a => Assert.Contains( a.Parameters, p => p.Key == "Detection unit type" && p.Value == "Tattile" ) );
        }

        [Fact]
        public async Task Alarms_ArePostedToTheRestEndpoint_AndAFailedAnswerThrows()
        {
            var port = FreePort();
            using var server = new HttpListener();
            server.Prefixes.Add( $"http://127.0.0.1:{port}/alarms/" );
            server.Start();
            await using var adapter = new AdapterHost();
            adapter.Build( null, $"--OmniaServerRestClientConfig:OmniaRestEndpoint=http://127.0.0.1:{port}/alarms/" );
            var client = adapter.Get<IOmniaServerRestClient>();
            var alarms = new AlarmCollection { new Alarm { Uid = "A1", Code = "DIAGNOSTIC" } };

            // Serves exactly one request, answering with the given status, and returns the JSON
            // body that was posted.
            async Task<JObject> Answer( int status )
            {
                var context = await server.GetContextAsync();
                var body = JObject.Parse( await new StreamReader( context.Request.InputStream ).ReadToEndAsync() );
                context.Response.StatusCode = status;
                context.Response.Close();
                return body;
            }

            // The post is started before waiting for the request; awaiting Answer first would wait
            // for a request that was never sent.
            var posted = client.PostAlarmAsync( alarms, "guid-1", AssetType.CameraDetectionUnit );
            var body = await Answer( 200 );
            await posted;
            Assert.Equal( ("guid-1", (int)AssetType.CameraDetectionUnit, "A1"), ((string)body["AssetGuid"], (int)body["AssetType"], (string)body["Alarms"][0]["Uid"]) );

            // A 500 answer must surface as HttpRequestException from the posting task.
            var refused = client.PostAlarmAsync( alarms, "guid-1", AssetType.CameraDetectionUnit );
            await Answer( 500 );
            await Assert.ThrowsAsync<HttpRequestException>( () => refused );
        }
    }
}
