/*
 * Holds one plate read in adapter form. Its identifier and coordinate string are computed from
 * other properties, and its validity check gathers every missing required field into a single
 * ArgumentException instead of stopping at the first one.
 */
using System;
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel
{
    public class LprTransaction
    {
        public long Id
        {
            get
            {
                // Concatenates the trimmed camera id with the
                // DetectionDateTime.ToUnixTimeSeconds() value, e.g. camera '12' with 1554106150
                // gives 121554106150. A non-numeric id throws FormatException, and a result beyond
                // the range of long throws OverflowException.
                return Convert.ToInt64( this.CameraId.Trim() + DetectionDateTime.ToUnixTimeSeconds().ToString() );
            }
        }
        public string CameraId { get; set; }
        public string PlateNumber { get; set; }
        public DateTime DetectionDateTime { get; set; }
        public DateTime TransactionDateTime { get; set; }
        public long OrigPlateMaxX { get; set; }
        public long OrigPlateMaxY { get; set; }
        public long OrigPlateMinX { get; set; }
        public long OrigPlateMinY { get; set; }
        public string Country { get; set; }
        public string TransactionId { get; set; }
        public byte[] ImageOcr { get; set; }
        public byte[] EncryptedContextImage { get; set; }
        public int Confidence { get; set; }
        /// <summary>
        /// Rebuilt on each read from the four bounds, e.g.
        /// ORIG_PLATE_MAX_X:300,ORIG_PLATE_MAX_Y:80,ORIG_PLATE_MIN_X:200,ORIG_PLATE_MIN_Y:40.
        /// </summary>
        public string PlateCoordinates { get { return $"ORIG_PLATE_MAX_X:{OrigPlateMaxX},ORIG_PLATE_MAX_Y:{OrigPlateMaxY},ORIG_PLATE_MIN_X:{OrigPlateMinX},ORIG_PLATE_MIN_Y:{OrigPlateMinY}"; } }
        public string PlateType { get; set; }

        public bool IsValid(out Exception ex)
        {
            var errors = new List < string >();

            if (string.IsNullOrWhiteSpace(this.PlateNumber))
            { 
                    errors.Add("PlateNumber is empty.");
            }

            if (string.IsNullOrWhiteSpace(this.TransactionId))
            {
                errors.Add("TransactionId is empty.");
            }

            if (string.IsNullOrWhiteSpace(this.CameraId))
            {
                errors.Add("CameraId is empty.");
            }

            // DateTime is a value type whose text is never blank, so this check never adds an
            // error, even for DateTime.MinValue.
            if (string.IsNullOrWhiteSpace(this.DetectionDateTime.ToString()))
            {
                errors.Add("DetectionDateTime is empty.");
            }

            // Ex is set only when there are errors; its message joins them with ' | ', and the
            // list itself is attached under 'Data invalid' so callers can read each entry.
            ex = errors.Count > 0 ? new ArgumentException(errors.ToString(" | ")) : null;
            
            if (errors!= null && errors.Count > 0)
            {
                ex.Data.Add("Data invalid", errors);
            }
            return ex == null;
        }

    }
}
