/*
 * Plain record linking a transit id and lane to a detection unit, with two separate timestamps.
 */
using System;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel
{
    public class Transit
    {
        public int Id { get; set; }
        public DateTime TimeStamp { get; set; }
        public DateTime MeasurementTime { get; set; }
        public int LaneId { get ; set; }
        public int DetectionUnitId { get; set; }

    }
}
