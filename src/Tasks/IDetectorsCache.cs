using System;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Tasks
{
    /// <summary>
    /// Cache used to map ipAddress -> DetectionUnit|LicencePlateDetector Uid and Id as well as DetectionUnit.Id -> TrafficDetector.Code
    /// </summary>
    internal interface IDetectorsCache
    {
        /// <summary>
        /// Gets the detection unit from the cache.
        /// </summary>
        /// <param name="ipAddress"> The detection unit IP address. </param>
        Asset GetDetectorUnit( string ipAddress );

        /// <summary>
        /// Gets all detection units.
        /// </summary>
        (string, Asset)[] GetDetectorUnits();

        /// <summary>
        /// Gets the first associated traffic detector with the corresponding code from the cache.
        /// </summary>
        /// <param name="id"> The detection unit id. </param>
        /// <param name="code"> The traffic detector code. </param>
        Asset GetAssociatedDetector( int id, string code );

        /// <summary>
        /// Tells whether the detection unit has any traffic detectors linked to it.
        /// </summary>
        bool HasDetectorsAssociated( int id );

        /// <summary>
        /// Gets all associated traffic detectors from the cache.
        /// </summary>
        /// <param name="id"> The detection unit id. </param>
        Asset[] GetAssociatedDetectors( int id );

        /// <summary>
        /// Gets the licence plate detector from the cache.
        /// </summary>
        /// <param name="ipAddress"> The licence plate detector IP address. </param>
        Asset GetLicencePlateDetector( string ipAddress );


        /// <summary>
        /// Loads all detection units from config service.
        /// </summary>
        Dictionary<string, Asset> LoadDetectionUnits();

        /// <summary>
        /// Loads all traffic detectors from config service.
        /// </summary>
        Dictionary<int, Asset[]> LoadTrafficDetectors();

        /// <summary>
        /// Loads all licence plate detectors, keyed by string.
        /// </summary>
        Dictionary<string, Asset> LoadLicencePlateDetectors();

        /// <summary>
        /// Gets not aggregated measurements from the reserve backup.
        /// </summary>
        /// <param name="transits"> The transits to aggregate. </param>
        /// <param name="endPeriod"> The end of the period. </param>
        /// <param name="detectionUnitId"> The detection unit's id. </param>
        List<Measurement> GetNotAggregatedMeasurements( List<Transit> transits, DateTime endPeriod, int detectionUnitId );
    }
}
