/*
 * Tests the adapter's parsing, validation, lookup, image and alarm rules by calling its classes
 * directly, without a running host. Some tests take one service from the container that
 * AdapterHost composes; others build classes by hand. Two local classes stand in for
 * collaborators. Downloader records the FTP request it receives and returns a preset image, so the
 * image tests can see whether a download happened. AlarmManager can throw on Merge, records each
 * merged batch, and can run a callback inside Merge; the alarm cache test uses that callback to
 * add an alarm in the middle of a flush.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.Encryption;
using Braroro.Elvovia.Libs.Net.Ftp;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.AlarmManagerClient;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Config;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Encryption;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Tasks;
using Xunit;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Tests
{
    /// <summary>
    /// The rules, branches and error paths the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Replaces the FTP download. It stores the last connection and file name in Asked and
        /// returns Image as it is. A null Image therefore acts as a failed download, and an Asked
        /// left at its default shows that no download was attempted.
        /// </summary>
        private class Downloader : IImageDownloader
        {
            public byte[] Image;
            public (FtpConnection Connection, string File) Asked;

            public byte[] Download( FtpConnection connection, string fileName )
            {
                Asked = (connection, fileName);
                return Image;
            }
        }

        /// <summary>
        /// Alarm manager client that either throws IOException when Fail is set or records each
        /// batch in Merged with its queue name. GetAlarmsToCloseCurrentOpenedAlarms always throws.
        /// </summary>
        private class AlarmManager : IAlarmManagerClient
        {
            public bool Fail;
            public Action DuringMerge;
            public readonly List<(List<Alarm> Alarms, string Queue)> Merged = new List<(List<Alarm>, string)>();

            public void Merge( IEnumerable<Alarm> alarms, string queue )
            {
                if ( Fail )
                {
                    throw new IOException( "alarm manager unreachable" );
                }

                // The batch is copied with ToList before DuringMerge runs, so an alarm the
                // callback adds to the cache cannot appear in the recorded batch.
                Merged.Add( (alarms.ToList(), queue) );
                // Runs after the batch is recorded and before Merge returns, while the caller is
                // still inside its flush.
                DuringMerge?.Invoke();
            }

            public IEnumerable<Alarm> GetAlarmsToCloseCurrentOpenedAlarms( string assetUid, DateTime time ) => throw new NotSupportedException();
        }

        [Fact]
        public void MessageData_NamesTheOcrFile_ParsesTheCameraTime_AndReadsTheViolationInput()
        {
            // The expected download path is the Date, then the first dash field of Time as an hour
            // folder, then ImageName with .aes. The four Time fields become hours, minutes,
            // seconds and milliseconds, so 011 gives 11 ms.
            var data = new MessageData( "127.0.0.1" ) { Date = "2019-04-01", Time = "08-09-10-011", ImageName = "img", In1Duration = 40, In5Duration = 5 };

            Assert.Equal( "2019-04-01/08/img.aes", data.DownloadFile );
            Assert.Equal( new DateTime( 2019, 4, 1, 8, 9, 10, 11 ), data.TimeStamp );
            // CheckViolation returns the duration of the numbered input: 40 for input 1, 5 for
            // input 5, and 0 for input 6.
            Assert.Equal( (40, 5, 0), (data.CheckViolation( 1 ), data.CheckViolation( 5 ), data.CheckViolation( 6 )) );
            // A blank Time makes both derived values null instead of throwing.
            data.Time = " ";
            Assert.Null( data.DownloadFile );
            Assert.Null( data.TimeStamp );
        }

        [Fact]
        public void IsFully_NeedsEveryTransactionField_AndAnInlineOcrImage()
        {
            // Every transaction field is set except the inline OCR image, which IsFully requires
            // and IsFullyAssetCollection does not. Clearing VehicleType afterwards shows that an
            // empty string counts as missing.
            var data = new MessageData( "127.0.0.1" ) { PlateString = "AB123CD", PlateCountry = "ITA", Date = "2019-04-01", Time = "08-09-10-011", VehicleType = "CAR" };

            Assert.False( data.IsFully() );
            Assert.True( data.IsFullyAssetCollection() );
            data.ImageOcr = new byte[] { 1 };
            Assert.True( data.IsFully() );
            data.VehicleType = "";
            Assert.False( data.IsFully() );
        }

        [Fact]
        public async Task PlateRead_ComesFromThePlateString_ThenThePlateHash_ThenTheOcrHeader()
        {
            await using var adapter = new AdapterHost();
            adapter.Build();
            var plates = adapter.Get<IPlateProcessor>();

            // A plate string wins over a hash. A hash alone is turned back into the plate with the
            // processor's own salt, so EncryptPlateWithSalt and GetPlateRead round-trip. With an
            // inline OCR image, the plate comes from the header of DecryptedOcrImage even though a
            // hash is also present.
            Assert.Equal( "AB123CD", plates.GetPlateRead( new MessageData( "a" ) { PlateString = "AB123CD", PlateHash = "ignored" } ) );
            Assert.Equal( "XY987ZW", plates.GetPlateRead( new MessageData( "a" ) { PlateHash = plates.EncryptPlateWithSalt( "XY987ZW" ) } ) );
            Assert.Equal( "AB123CD", plates.GetPlateRead( new MessageData( "a" ) { ImageOcr = new byte[16], PlateHash = "ignored", DecryptedOcrImage = Camera.OcrImage( "AB123CD" ) } ) );
            // No plate source at all raises ArgumentException, while a hash that does not decrypt
            // raises InvalidOperationException, so a caller can tell missing data from bad data.
            Assert.Throws<ArgumentException>( () => plates.GetPlateRead( new MessageData( "a" ) ) );
            Assert.Throws<InvalidOperationException>( () => plates.GetPlateRead( new MessageData( "a" ) { PlateHash = "bm90IGEgaGFzaA==" } ) );
        }

        [Fact]
        public async Task Images_AreDecryptedFromTheRecord_ElseDownloadedFromTheCameraFtp()
        {
            await using var adapter = new AdapterHost();
            adapter.Build();
            // The downloaded image carries a different header plate from the inline one, so each
            // assertion shows which source produced the result.
            var downloader = new Downloader { Image = Camera.Encrypt( Camera.OcrImage( "FTP" ) ) };
            // Built by hand so that the downloader can be passed in; the AES services and camera
            // passwords come from the composed adapter.
            var images = new ImageProcessor( downloader, adapter.Get<IAESEncryption>(), adapter.Get<IAES>(), adapter.Get<ICamerasConfig>() );
            // DU1 is the registry unit whose IP_ADDRESS AdapterHost.Registry rewrites, here to the
            // default address expected in the FTP connection below.
            var unit = AdapterHost.Registry().Single( a => a.Uid == "DU1" );

            Assert.Equal( Camera.OcrImage( "INLINE" ), images.GetDecryptedOcrImage( unit, Camera.Encrypt( Camera.OcrImage( "INLINE" ) ), "file.aes" ) );
            // Decrypting inline bytes leaves Asked at its default, so no FTP request was made.
            Assert.Null( downloader.Asked.File );
            // The context image comes back encrypted again, in the salted layout that
            // Camera.Decrypt reads, not as the unsalted bytes passed in. That is why it is checked
            // by decrypting it.
            Assert.Equal( Camera.ContextImage, Camera.Decrypt( images.GetEncryptedContextImage( unit, Camera.Encrypt( Camera.ContextImage ), null ) ) );
            // Three bytes cannot be a CBC ciphertext, which is always whole 16-byte blocks. With
            // them, the image is fetched over FTP by file name instead.
            Assert.Equal( Camera.OcrImage( "FTP" ), images.GetDecryptedOcrImage( unit, new byte[] { 1, 2, 3 }, "2026-12-13/08/img.aes" ) );
            // The request goes to the unit's address on port 2121 with user name camera, and the
            // requested file name is passed through unchanged.
            Assert.Equal( ("127.0.0.1", 2121, "camera", "2026-12-13/08/img.aes"),
                          (downloader.Asked.Connection.Url, downloader.Asked.Connection.Port, downloader.Asked.Connection.Username, downloader.Asked.File) );
            // A download that returns null and a missing file name both end in a null image, not
            // an exception.
            downloader.Image = null;
            Assert.Null( images.GetDecryptedOcrImage( unit, null, "2026-12-13/08/img.aes" ) );
            Assert.Null( images.GetDecryptedOcrImage( unit, null, null ) );
        }

        [Fact]
        public void ImageDownload_GivesNoImage_WhenTheFtpServerCannotBeReached()
        {
            // The real downloader and FTP client, pointed at a port that FreePort found unused.
            // Both a full login and one without a password give null instead of throwing.
            var downloader = new ImageDownloader( new FtpClient() );
            var connection = new FtpConnection { Url = "127.0.0.1", Username = "camera", Password = "camera", Port = AdapterHost.FreePort() };

            Assert.Null( downloader.Download( connection, "2026-12-13/08/img.aes" ) );
            connection.Password = null;
            Assert.Null( downloader.Download( connection, "2026-12-13/08/img.aes" ) );
        }

        [Fact]
        public void LprTransaction_IsValidOnlyWithItsRequiredFields_AndMapsToTheLiteOrFullForm()
        {
            // CameraId has a leading space, which IsValid still accepts.
            var lpr = new LprTransaction
            {
                CameraId = " 12", PlateNumber = "P", TransactionId = "T", DetectionDateTime = new DateTime( 2019, 4, 1, 6, 40, 0, DateTimeKind.Utc ),
                ImageOcr = new byte[] { 1 }, EncryptedContextImage = new byte[] { 2 }, OrigPlateMaxX = 10, OrigPlateMaxY = 20, OrigPlateMinX = 1, OrigPlateMinY = 2,
            };

            Assert.True( lpr.IsValid( out var none ) );
            Assert.Null( none );
            Assert.Equal( 121554100800, lpr.Id );
            var full = lpr.ToLprTransaction<LprTransactionFull>();
            // The full form keeps the Id and gives an unset country as an empty string. It maps
            // ImageOcr to PlateImage and the encrypted context image to OverviewImage, and writes
            // the four original plate bounds as KEY:value pairs joined by commas, in max X, max Y,
            // min X, min Y order.
            Assert.Equal( (121554100800, ""), (full.Id, full.PlateCountry) );
            Assert.Equal( new byte[] { 1, 2 }, full.PlateImage.Concat( full.OverviewImage ) );
            Assert.Equal( "ORIG_PLATE_MAX_X:10,ORIG_PLATE_MAX_Y:20,ORIG_PLATE_MIN_X:1,ORIG_PLATE_MIN_Y:2", full.PlateCoordinates );
            Assert.IsType<LprTransactionLite>( lpr.ToLprTransaction<LprTransactionLite>() );

            // An empty transaction reports its problems in the returned exception's Data under the
            // key Data invalid, as a list in the order PlateNumber, TransactionId, CameraId.
            Assert.False( new LprTransaction().IsValid( out var missing ) );
            Assert.Equal( new[] { "PlateNumber is empty.", "TransactionId is empty.", "CameraId is empty." }, (List<string>)missing.Data["Data invalid"] );
        }

        [Fact]
        public void CameraPassword_IsTheUnitsOwn_ElseTheDefault_ElseTheBuiltInOne()
        {
            // Lookup falls through from the unit's own entry to the Default entry. Found passwords
            // come back as their UTF-8 bytes, and with neither entry the built-in
            // Constants.CamerasDefaultPassword is returned.
            var config = new CamerasConfig { Passwords = new Dictionary<string, string> { ["DU1"] = "one", ["Default"] = "any" } };

            Assert.Equal( "one", Encoding.UTF8.GetString( config.GetPassword( "DU1" ) ) );
            Assert.Equal( "any", Encoding.UTF8.GetString( config.GetPassword( "DU2" ) ) );
            config.Passwords.Remove( "Default" );
            Assert.Equal( Constants.CamerasDefaultPassword, config.GetPassword( "DU2" ) );
        }

        [Fact]
        public async Task DetectorsCache_FindsUnitsByAddress_AndDetectorsByUnit_AndReloadsWithoutEmptyingTheOldMap()
        {
            await using var adapter = new AdapterHost();
            // Command-line settings passed to Build come after AdapterHost's own; here they turn
            // off DetectorsCache:EnableAdapterCache.
            adapter.Build( null, "--DetectorsCache:EnableAdapterCache=false" );
            var cache = adapter.Get<IDetectorsCache>();

            // Units and their plate detector are found by IP address, and an address not in the
            // registry gives null, not an exception.
            Assert.Equal( ("DU1", "LPR1"), (cache.GetDetectorUnit( "127.0.0.1" ).Uid, cache.GetLicencePlateDetector( "127.0.0.1" ).Uid) );
            Assert.Null( cache.GetDetectorUnit( "127.0.0.9" ) );
            // Associated detectors are found by the unit's numeric key, 1 here, and one at a time
            // by lane. An unknown key gives an empty list and false.
            Assert.Equal( new[] { "DU1-LANE1", "DU1-LANE2" }, cache.GetAssociatedDetectors( 1 ).Select( d => d.Uid ) );
            Assert.Equal( "DU1-LANE2", cache.GetAssociatedDetector( 1, "2" ).Uid );
            Assert.Empty( cache.GetAssociatedDetectors( 99 ) );
            Assert.False( cache.HasDetectorsAssociated( 99 ) );
            // The map from the first load is read after a second load, which shows that reloading
            // builds a new map and leaves the earlier one filled.
            var loaded = cache.LoadDetectionUnits();
            cache.LoadDetectionUnits();
            Assert.Equal( "DU1", loaded["127.0.0.1"].Uid );
        }

        [Fact]
        public async Task DetectorsCache_WithAnEmptyRegistry_FindsNothing()
        {
            await using var adapter = new AdapterHost();
            // An empty list, not null, replaces the sample registry, so the assets file the
            // adapter reads holds no units.
            adapter.Build( new List<Asset>() );
            var cache = adapter.Get<IDetectorsCache>();

            Assert.Empty( cache.GetDetectorUnits() );
            Assert.Null( cache.GetLicencePlateDetector( "127.0.0.1" ) );
        }

        [Fact]
        public void AssetRequest_IsValidatedByItsType()
        {
            // One valid parameter and no Id are enough for Insert and Create, but not for Delete
            // or Update.
            var asset = new Asset { Parameters = new List<AssetParameter> { new AssetParameter { Key = "IP_ADDRESS", Value = "127.0.0.1" } } };

            Assert.True( asset.IsValid( RequestType.Insert, out _ ) );
            Assert.True( asset.IsValid( RequestType.Create, out _ ) );
            Assert.False( asset.IsValid( RequestType.Delete, out var delete ) );
            Assert.Contains( "Id can't be null", delete );
            Assert.False( asset.IsValid( RequestType.Update, out _ ) );
            // A blank key and a null entry are each reported with their index in the list, one
            // message per line.
            asset.Parameters.Add( new AssetParameter { Key = " " } );
            asset.Parameters.Add( null );
            Assert.False( asset.IsValid( RequestType.Insert, out var parameters ) );
            Assert.Equal( new[] { "Parameter [1] key can't be null", "Parameter [2] can't be null" },
                          parameters.Split( Environment.NewLine, StringSplitOptions.RemoveEmptyEntries ) );
            // Calling IsValid on a null asset returns false instead of throwing, so it is an
            // extension method that checks for null.
            Assert.False( ( (Asset)null ).IsValid( RequestType.Create, out _ ) );
        }

        [Fact]
        public void AlarmCache_KeepsItsAlarmsWhenTheMergeFails_AndClearsThemOnceMerged_ButNotThoseAddedMeanwhile()
        {
            // The first flush fails inside Merge, and the cache keeps both alarms.
            var manager = new AlarmManager { Fail = true };
            var cache = new AlarmCache( new AlarmTaskConfig { AlarmQueue = "Alarms" }, manager );
            cache.SetAlarms( new[] { new Alarm { Uid = "A1" }, new Alarm { Uid = "A2" } } );

            cache.Flush();
            Assert.Equal( 2, cache.GetAllCurrentAlarms().Count() );
            manager.Fail = false;
            // A3 is added while the second merge runs. Afterwards only A3 is left, so Flush
            // removes only the alarms it sent and does not empty the cache.
            manager.DuringMerge = () => cache.SetAlarm( new Alarm { Uid = "A3" } );
            cache.Flush();
            Assert.Equal( "A3", Assert.Single( cache.GetAllCurrentAlarms() ).Uid );
            // Only the successful flush is recorded, with both earlier alarms and the configured
            // queue name.
            var merged = Assert.Single( manager.Merged );
            Assert.Equal( "Alarms", merged.Queue );
            Assert.Equal( new[] { "A1", "A2" }, merged.Alarms.Select( a => a.Uid ) );
        }

        [Fact]
        public void AlarmTimes_StartOnAFault_AndEndOnAnyOtherStatus()
        {
            var start = WellKnownDetectionUnitStatusType.TransmissionFailure.GetAlarmStartTime();

            // The start time must match this format exactly, to the second, with a literal
            // trailing Z; otherwise ParseExact throws and the test fails.
            DateTime.ParseExact( start, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture );
            Assert.Null( WellKnownDetectionUnitStatusType.TransmissionFailure.GetAlarmEndTime() );
            // A fault status gives a start time and no end time; a healthy status gives an end
            // time and no start time.
            Assert.Equal( (null, true), (WellKnownDetectionUnitStatusType.TrafficOn.GetAlarmStartTime(), WellKnownDetectionUnitStatusType.TrafficOn.GetAlarmEndTime() != null) );
            Assert.Equal( (true, null), (WellKnownTrafficDetectorStatusType.OperationFault.GetAlarmStartTime() != null, WellKnownTrafficDetectorStatusType.OperationFault.GetAlarmEndTime()) );
            Assert.Equal( (null, true), (WellKnownTrafficDetectorStatusType.Idle.GetAlarmStartTime(), WellKnownTrafficDetectorStatusType.Idle.GetAlarmEndTime() != null) );
        }
    }
}
