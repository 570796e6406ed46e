/*
 * Caches camera detection units and licence plate detection units from the status map, keyed by IP
 * address, and caches traffic devices grouped by the Id of their detection unit; it also turns
 * lane transits into counter measurements. Each of the three maps is filled on first read through
 * a private property, which calls the matching Load method and stores the result. The Clear
 * methods set a field back to null so that the next read reloads it. The traffic map is built from
 * the detection unit map's Ids, so reading it may load the units first.
 */
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Config;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic
{
    internal class DetectorsCache : IDetectorsCache
    {
        #region PRIVATE FIELDS

        protected readonly IStatusMap statusMap;
        protected readonly IDetectorsCacheConfig config;
        /// <summary>
        /// Maps an IP address to a camera detection unit. Null means not loaded yet, or cleared.
        /// </summary>
        private Dictionary<string, Asset> detectionUnits;
        private Dictionary<string, Asset> licencePlateDetectors;
        /// <summary>
        /// Maps a detection unit Id to the traffic devices whose "detectionunitid" parameter names
        /// that unit. Units with no such device get an empty array, not a missing key.
        /// </summary>
        private Dictionary<int, Asset[]> trafficDetectors;

        #endregion PRIVATE FIELDS

        #region PROPERTIES

        private Dictionary<string, Asset> DetectionUnits
        {
            get
            {
                // Lazy fill: the first read calls LoadDetectionUnits and keeps whatever it
                // returns. If loading failed, that is an empty dictionary, so a failed load stays
                // cached until ClearDetectionUnits is called.
                return detectionUnits ?? (detectionUnits = LoadDetectionUnits());
            }
        }

        private Dictionary<string, Asset> LicencePlateDetectors
        {
            get
            {
                return licencePlateDetectors ?? (licencePlateDetectors = LoadLicencePlateDetectors());
            }
        }

        /// <summary>
        /// Reading this can trigger DetectionUnits first, because LoadTrafficDetectors builds its
        /// keys from the loaded units.
        /// </summary>
        private Dictionary<int, Asset[]> TrafficDetectors
        {
            get
            {
                return trafficDetectors ?? (trafficDetectors = LoadTrafficDetectors());
            }
        }

        #endregion PROPERTIES

        /// <summary>
        /// Guards the Load and Clear methods. A lock in C# is re-entrant on the same thread, so a
        /// Load that calls a Clear, or that reads DetectionUnits while holding the lock, does not
        /// deadlock.
        /// </summary>
        private readonly object lockObj = new object();

        #region CONSTRUCTORS

        /// <summary>
        /// Both dependencies are required; a null for either throws at construction rather than on
        /// the first lookup.
        /// </summary>
        public DetectorsCache(IStatusMap statusMap, IDetectorsCacheConfig config)
        {
            this.statusMap = statusMap ?? throw new ArgumentNullException(nameof(statusMap));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        #endregion CONSTRUCTORS

        #region PUBLIC METHODS

        /// <summary>
        /// Returns null for an IP address that no loaded unit has. Units without an IP address were
        /// dropped at load time, so they can never be found here.
        /// </summary>
        public Asset GetDetectorUnit(string ipAddress)
        {
            if (!DetectionUnits.TryGetValue(ipAddress, out Asset detector)) return null;
            return detector;
        }

        /// <summary>
        /// Returns a snapshot array of (IP address, unit) pairs, so later changes to the cache do
        /// not alter an array already handed out.
        /// </summary>
        public (string, Asset)[] GetDetectorUnits()
        {
            return DetectionUnits.Select(d => (d.Key, d.Value)).ToArray();
        }

        /// <summary>
        /// Looks up the unit's devices by unit Id, then returns the first device whose Code equals
        /// the given code. It returns null when either the unit or the code is unknown.
        /// </summary>
        public Asset GetAssociatedDetector(int id, string code)
        {
            if (!TrafficDetectors.TryGetValue(id, out Asset[] detectors)) return null;
            return detectors.FirstOrDefault(d => d.Code == code);
        }

        /// <summary>
        /// An unknown unit Id yields an empty array instead of null, so callers can iterate the
        /// result without a check.
        /// </summary>
        public Asset[] GetAssociatedDetectors(int id)
        {
            if (!TrafficDetectors.TryGetValue(id, out Asset[] detectors)) return Array.Empty<Asset>();
            return detectors;
        }

        /// <summary>
        /// Returns false both when the unit Id is unknown and when the unit is known but has no
        /// matched devices.
        /// </summary>
        public bool HasDetectorsAssociated(int id)
        {
            return TrafficDetectors.TryGetValue(id, out Asset[] detectors) && detectors.Any();
        }

        public Asset GetLicencePlateDetector(string ipAddress)
        {
            if (!LicencePlateDetectors.TryGetValue(ipAddress, out Asset detector)) return null;
            return detector;
        }

        /// <summary>
        /// Counts transits per lane for one detection unit and emits one counter measurement per
        /// lane that maps to a device. For example, transits on lanes 1, 1 and 2 for unit 7 give a
        /// count of 2 for the device with Code "1" and a count of 1 for Code "2". A lane with no
        /// device whose Code matches is dropped.
        /// </summary>
        public List<Measurement> GetNotAggregatedMeasurements(List<Transit> transits, DateTime endPeriod, int detectionUnitId)
        {
            // The lane Id is compared as a string against device Code, so a lane 3 matches only a
            // device whose Code is exactly "3".
            return transits.GroupBy(d => d.LaneId)
                                .Select(g => new { detectorMeasures = g.Count(), detector = GetAssociatedDetector(detectionUnitId, g.Key.ToString()) })
                                .Where(d => d.detector != null)
                                .Select(d =>
                                    new Measurement
                                    {
                                        AssociatedAsset = d.detector.Uid,
                                        MeasurementTime = Clock.Now,
                                        Type = MeasurementType.Counter,
                                        Samples = new List<Sample>
                                        {
                                            new Sample{
                                                    // The sample is stamped with the end of the counted
                                                    // period, while MeasurementTime above records when
                                                    // the measurement was built. Period is fixed at 5 *
                                                    // 60 = 300 whatever the transits span.
                                                    SampleTime = endPeriod,
                                                    Value = d.detectorMeasures,
                                                    Period = 5 * 60,
                                                    Type = new SampleTypeInfo(SampleType.Counter, SampleUnitType.Unitless),
                                                    Accuracy=100
                                                    }
                                        }
                                    }
                                    )
                                .ToList();
        }

        /// <summary>
        /// Only the unit map is reset here. The traffic map, whose keys came from these units,
        /// keeps its current contents.
        /// </summary>
        public void ClearDetectionUnits()
        {
            lock (lockObj)
            {
                detectionUnits = null;
                Logger.Error($"{trafficDetectors?.Count()} detectionUnits cleared ");
            }
        }

        public Dictionary<string, Asset> LoadDetectionUnits()
        {
            lock (lockObj)
            {
                // With the cache on, an already loaded map is returned as is. With it off, the
                // else branch always clears the field and queries the status map again.
                if (config.EnableAdapterCache)
                {

                    if (detectionUnits != null) return detectionUnits;
                    ClearDetectionUnits();
                    try
                    {
                        // The exception factory handed to NotNullOrEmpty builds an
                        // ArgumentException for an empty list. Any exception in this query lands
                        // in the catch, and the caller gets an empty dictionary. Assets whose IP
                        // address resolves to null are skipped. When two assets share an IP
                        // address, the first one returned by GetAll is kept.
                        detectionUnits = statusMap.Asset.GetAll(new DeviceKey(AssetType.CameraDetectionUnit, config.DeviceType))
                                                        .NotNullOrEmpty(() => new ArgumentException($"Empty {AssetType.CameraDetectionUnit} list in StatusMap"))
                                                        .Select(asset => new { asset, ipAddress = asset.Parameters.GetIpAddress() })
                                                        .Where(d => d.ipAddress != null)
                                                        .GroupBy(d => d.ipAddress)
                                                        .ToDictionary(d => d.Key, d => d.First().asset);

                        Logger.Info($"Total {AssetType.CameraDetectionUnit} loaded: {detectionUnits.Count}");
                        return detectionUnits;
                    }
                    catch (Exception ex)
                    {
                        // The field was cleared above and is not set on this path, so a direct
                        // call leaves it null. A read through the DetectionUnits property then
                        // stores the empty dictionary.
                        Logger.Error("unable to handle get devices", ex);
                        return new Dictionary<string, Asset>();
                    }

                }
                else
                {
                    ClearDetectionUnits();
                    try
                    {
                        detectionUnits = statusMap.Asset.GetAll(new DeviceKey(AssetType.CameraDetectionUnit, config.DeviceType))
                                                        .NotNullOrEmpty(() => new ArgumentException($"Empty {AssetType.CameraDetectionUnit} list in StatusMap"))
                                                        .Select(asset => new { asset, ipAddress = asset.Parameters.GetIpAddress() })
                                                        .Where(d => d.ipAddress != null)
                                                        .GroupBy(d => d.ipAddress)
                                                        .ToDictionary(d => d.Key, d => d.First().asset);

                        Logger.Info($"Total {AssetType.CameraDetectionUnit} loaded: {detectionUnits.Count}");
                        return detectionUnits;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("unable to handle get devices", ex);
                        return new Dictionary<string, Asset>();
                    }
                }
            }
        }

        public void ClearTrafficDetectors()
        {
            lock (lockObj)
            {
                trafficDetectors = null;
                Logger.Error($"{trafficDetectors?.Count()} deteectors cleared ");
            }
        }

        /// <summary>
        /// Unlike LoadDetectionUnits, this method never writes trafficDetectors itself. It only
        /// returns the map, and the TrafficDetectors property stores it.
        /// </summary>
        public Dictionary<int, Asset[]> LoadTrafficDetectors()
        {
            lock (lockObj)
            {
                if (config.EnableAdapterCache)
                {

                    if (trafficDetectors != null) return trafficDetectors; 

                    try
                    {
                        var detectors = statusMap.Asset.GetAll(AssetType.TrafficDevice)
                                            .ToList();

                        // For each unit, this selects the devices that have a parameter whose key
                        // lower-cases to "detectionunitid" and whose value's string equals the
                        // unit Id. For example, a unit with Id 12 collects devices whose parameter
                        // is 12 or "12". Devices pointing at no loaded unit appear in no entry.
                        var detectorsByUnit = DetectionUnits.ToDictionary(d => d.Value.Id, unit =>
                                                                    detectors.Where(x => x.Parameters.Any(d => d.Key.ToLower() == "detectionunitid"
                                                                                                            && d.Value != null
                                                                                                            && d.Value.ToString() == unit.Value.Id.ToString()))
                                                                            .ToArray());

                        Logger.Info($"Total {AssetType.TrafficDevice} loaded: {detectorsByUnit.ToList().Select(p => p.Value.Count()).Count()}");
                        return detectorsByUnit;

                    }
                    catch (Exception ex)
                    {
                        // An empty map means every unit Id lookup misses: GetAssociatedDetectors
                        // returns empty arrays and GetAssociatedDetector returns null.
                        Logger.Error("unable to handle get devices", ex);
                        return new Dictionary<int, Asset[]>();
                    }
                }
                else
                {
                    // Clearing here sets the field to null before the query. A direct call then
                    // returns a fresh map while the field stays null until a property read stores
                    // it.
                    ClearTrafficDetectors();

                    try
                    {
                        var detectors = statusMap.Asset.GetAll(AssetType.TrafficDevice)
                                            .ToList();

                        var detectorsByUnit = DetectionUnits.ToDictionary(d => d.Value.Id, unit =>
                                                                    detectors.Where(x => x.Parameters.Any(d => d.Key.ToLower() == "detectionunitid"
                                                                                                            && d.Value != null
                                                                                                            && d.Value.ToString() == unit.Value.Id.ToString()))
                                                                            .ToArray());

                        Logger.Info($"Total {AssetType.TrafficDevice} loaded: {detectorsByUnit.ToList().Select(p => p.Value.Count()).Count()}");
                        return detectorsByUnit;

                    }
                    catch (Exception ex)
                    {
                        Logger.Error("unable to handle get devices", ex);
                        return new Dictionary<int, Asset[]>();
                    }
                }
            }
        }

        public void ClearLicencePlateDetectors()
        {
            lock (lockObj)
            {
                licencePlateDetectors = null;
                Logger.Error($"{licencePlateDetectors?.Count()} licence Plate Detectors cleared ");
            }
        }

        /// <summary>
        /// Follows the same pattern as LoadDetectionUnits but for licence plate units. Like
        /// LoadTrafficDetectors, it does not assign the field itself; the LicencePlateDetectors
        /// property does.
        /// </summary>
        public Dictionary<string, Asset> LoadLicencePlateDetectors()
        {
            lock (lockObj)
            {
                if (config.EnableAdapterCache)
                {

                    if (licencePlateDetectors != null) return licencePlateDetectors;

                    try
                    {
                        // Same filtering as for camera units: an empty list ends in the catch,
                        // assets without an IP address are skipped, and duplicate IP addresses
                        // keep the first asset.
                        var devices = statusMap.Asset.GetAll(new DeviceKey(AssetType.LicensePlateDetectionUnit, config.DeviceType))
                                                        .NotNullOrEmpty(() => new ArgumentException($"Empty {AssetType.LicensePlateDetectionUnit} list in StatusMap"))
                                                        .Select(asset => new { asset, ipAddress = asset.Parameters.GetIpAddress() })
                                                        .Where(d => d.ipAddress != null)
                                                        .GroupBy(d => d.ipAddress)
                                                        .ToDictionary(d => d.Key, d => d.First().asset);

                        Logger.Info($"Total {AssetType.LicensePlateDetectionUnit} loaded: {devices.Count}");

                        return devices;

                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Unable to handle get devices", ex);
                        return new Dictionary<string, Asset>();
                    }
                }
                else
                {
                    // Runs on every call when the cache is disabled, so a direct call always
                    // queries the status map again.
                    ClearLicencePlateDetectors();

                    try
                    {
                        var devices = statusMap.Asset.GetAll(new DeviceKey(AssetType.LicensePlateDetectionUnit, config.DeviceType))
                                                        .NotNullOrEmpty(() => new ArgumentException($"Empty {AssetType.LicensePlateDetectionUnit} list in StatusMap"))
                                                        .Select(asset => new { asset, ipAddress = asset.Parameters.GetIpAddress() })
                                                        .Where(d => d.ipAddress != null)
                                                        .GroupBy(d => d.ipAddress)
                                                        .ToDictionary(d => d.Key, d => d.First().asset);

                        Logger.Info($"Total {AssetType.LicensePlateDetectionUnit} loaded: {devices.Count}");

                        return devices;

                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Unable to handle get devices", ex);
                        return new Dictionary<string, Asset>();
                    }
                }
            }
        }

        #endregion PUBLIC METHODS
    }
}
