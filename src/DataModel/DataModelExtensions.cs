/*
 * Extension helpers that read values from an asset's key/value parameters, stamp alarm start or
 * end times from a status, and convert an LprTransaction into its Lite or Full outgoing form. They
 * also check whether messages and assets carry enough data. Every parameter lookup goes through
 * GetParameterValue, which matches keys case-insensitively and skips entries whose value is null.
 * The alarm time helpers work in pairs: for any one status, exactly one of the start and end
 * methods returns the current clock time and the other returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Geography;
using Braroro.Elvovia.Libs.Net.Ftp;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions;
using System.Globalization;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel
{
    public static class DataModelExtensions
    {
        /// <summary>
        /// Gets the IP address from the provided asset's parameters.
        /// </summary>
        public static string GetIpAddress( this List<AssetParameter> parameters )
        {
            // Returns null when no parameter with a non-null value matches the key.
            return GetParameterValue( parameters, "IP_ADDRESS" );
        }

        /// <summary>
        /// Get <see cref="FtpConnection"/> from the asset.
        /// </summary>
        public static FtpConnection GetFtpConnection( this Asset asset )
        {
            // FTP_PORT must be present and numeric: if it is missing, int.Parse receives null and
            // throws ArgumentNullException, and if it is not numeric it throws FormatException. A
            // missing address, username or password simply becomes null.
            return new FtpConnection()
            {
                Url = GetParameterValue( asset.Parameters, "FTP_ADDRESS" ),
                Username = GetParameterValue( asset.Parameters, "FTP_USERNAME" ),
                Password = GetParameterValue( asset.Parameters, "FTP_PASSWORD" ),
                Port = int.Parse( GetParameterValue( asset.Parameters, "FTP_PORT" ) )
            };
        }

        /// <summary>
        /// Gets the string value of the parameter with the provided key.
        /// </summary>
        /// <param name="parameters"> The list of <see cref="AssetParameter"/> where the parameter is to be searched. </param>
        /// <param name="key"> The parameter key. </param>
        private static string GetParameterValue( this List<AssetParameter> parameters, string key )
        {
            // The first match in list order wins, so with duplicate keys such as 'ftp_port' and
            // 'FTP_PORT', the earlier entry that has a non-null value is used.
            var result = parameters.FirstOrDefault( p => p.Key.Equals( key, StringComparison.InvariantCultureIgnoreCase ) && p.Value != null );

            // Values that are not strings are turned into text with ToString.
            return result?.Value?.ToString();
        }

        public static string GetAlarmStartTime( this WellKnownDetectionUnitStatusType status )
        {
            // Only TransmissionFailure opens an alarm; the start is the current Clock time
            // formatted with the invariant culture, e.g. 2019-04-01T08:09:10Z, and any other
            // status gives null.
            return status == WellKnownDetectionUnitStatusType.TransmissionFailure ? Clock.Now.ToString( "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture ) : null;
        }

        public static string GetAlarmEndTime( this WellKnownDetectionUnitStatusType status )
        {
            // Mirror of the start method: every status except TransmissionFailure yields an end
            // time, so leaving the failure state closes the alarm.
            return status != WellKnownDetectionUnitStatusType.TransmissionFailure ? Clock.Now.ToString( "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture ) : null;

        }

        public static string GetAlarmStartTime( this WellKnownTrafficDetectorStatusType status )
        {
            // The same start/end pairing for traffic detectors, keyed on OperationFault instead.
            return status == WellKnownTrafficDetectorStatusType.OperationFault ? Clock.Now.ToString( "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture ) : null;
        }

        public static string GetAlarmEndTime( this WellKnownTrafficDetectorStatusType status )
        {
            return status != WellKnownTrafficDetectorStatusType.OperationFault ? Clock.Now.ToString( "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture ) : null;
        }


        /// <summary>
        /// Builds the outgoing form chosen by T: LprTransactionFull gets a Full instance and any
        /// other T gets a Lite instance.
        /// </summary>
        public static T ToLprTransaction<T>( this LprTransaction lpr ) where T : LprTransactionLite
        {
            // Any T other than LprTransactionFull or LprTransactionLite itself makes the cast on
            // return throw InvalidCastException.
            var result = typeof( T ).Equals( typeof( LprTransactionFull ) ) ? new LprTransactionFull() : new LprTransactionLite();
            result.PlateRecognition = true;
            // Reading Id runs LprTransaction's computed getter, so a camera id that is null or not
            // numeric throws at this point.
            result.Id = lpr.Id;
            // Null strings are replaced by empty strings so these outgoing fields are never null;
            // the image arrays are assigned by reference and may stay null.
            result.CameraId = lpr.CameraId ?? string.Empty;
            result.PlateNumber = lpr.PlateNumber ?? string.Empty;
            result.PlateCountry = lpr.Country ?? string.Empty;
            // The transaction time passes through unchanged, while the detection time goes through
            // ToUniversalTime, which treats an Unspecified Kind as local time.
            result.TransactionDateTime = lpr.TransactionDateTime;
            result.DetectionDateTime = lpr.DetectionDateTime.ToUniversalTime();
            result.Confidence = lpr.Confidence;
            result.TransactionId = lpr.TransactionId ?? string.Empty;
            result.PlateImage = lpr.ImageOcr;
            result.PlateCoordinates = lpr.PlateCoordinates ?? string.Empty;
            result.PlateType = lpr.PlateType ?? string.Empty;
            // Only the Full form carries the context image.
            if ( result is LprTransactionFull full )
            {
                full.OverviewImage = lpr.EncryptedContextImage;
            }

            return (T)result;
        }

        public static bool IsFully( this MessageData message )
        {
            // TransitId is an int, so its text is never blank and this first check always passes;
            // the real requirements are plate, country, date, time, vehicle type and a non-empty
            // OCR image.
            return !string.IsNullOrWhiteSpace( message.TransitId.ToString() )
                   && !string.IsNullOrWhiteSpace( message.PlateString )
                   && !string.IsNullOrWhiteSpace( message.PlateCountry )
                   && !string.IsNullOrWhiteSpace( message.Date )
                   && !string.IsNullOrWhiteSpace( message.Time )
                   && !string.IsNullOrWhiteSpace( message.VehicleType ) 
                   && message.ImageOcr?.Length > 0 ;
           
        }
        public static bool IsFullyAssetCollection( this MessageData message )
        {
            // Asset collection needs only the plate string.
            return !string.IsNullOrWhiteSpace( message.PlateString ) ;

        }
        public static bool IsFullyAsset( this Asset asset )
        {
            // An asset counts as complete with a non-blank Uid and any geometry; its coordinates
            // are not checked.
            if ( asset != null && !string.IsNullOrWhiteSpace(asset.Uid) && asset.Geometry != null )
            {
                return true;
            }

            // The null-conditional chain lets the warning be logged even when the asset or its
            // geometry is null.
            var point = asset?.Geometry != null ? asset.Geometry.GetPoint() : null;
            Logger.Warn($"asset uid {asset?.Uid} - asset geo Latitude = {point?.Latitude} - asset geo long = {point?.Longitude}  ");


            return false;

        }

    }
}
