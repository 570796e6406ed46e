// Stand-in for the company library Braroro.Elvovia.TC.Libs.DataModels: the asset types, as the adapter uses them.
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.DataModels.Geography;

namespace Braroro.Elvovia.TC.Libs.DataModels
{
    public enum AssetCategoryType { Unknown, Device, Logical }

    public enum AssetType { Unknown, CameraDetectionUnit, LicensePlateDetectionUnit, TrafficDevice, LprCamera, LprDector, BULogicUnit, LogicalUnit }

    /// <summary>An asset's type together with its device type, e.g. (LprCamera, "Tattile").</summary>
    public record DeviceKey( AssetType Type, string DeviceType );

    public class AssetParameter
    {
        public string Key { get; set; }
        public object Value { get; set; }
    }

    public class Asset
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string Code { get; set; }
        public string ExternalId { get; set; }
        public string ExternalKey { get; set; }
        public AssetCategoryType Category { get; set; }
        public AssetType Type { get; set; }
        public DeviceKey DeviceKey { get; set; }
        public List<AssetParameter> Parameters { get; set; } = new List<AssetParameter>();
        public Geometry Geometry { get; set; }
    }

    public class AssetCollection : List<Asset>
    {
    }

    public class SimpleParameter
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>An asset as it is sent to the MOI.</summary>
    public class LprAsset
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string Code { get; set; }
        public string ExternalId { get; set; }
        public string ExternalKey { get; set; }
        public AssetType Type { get; set; }
        public List<SimpleParameter> Parameters { get; set; } = new List<SimpleParameter>();
        public Geometry Geometry { get; set; }
    }

    public class LprAssetCollection : List<LprAsset>
    {
        public LprAssetCollection()
        {
        }

        public LprAssetCollection( IEnumerable<LprAsset> assets ) : base( assets )
        {
        }

        public LprAssetCollection( LprAsset asset ) : base( new[] { asset } )
        {
        }
    }

    public enum RequestType { Create, Update, Delete, Insert }

    public class Request
    {
        public RequestType Type { get; set; }
        public object Content { get; set; }

        public override string ToString() => $"Request {Type} ({Content?.GetType().Name})";
    }
}

namespace Braroro.Elvovia.TC.Libs.DataModels.Geography
{
    public class Point
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    /// <summary>A GeoJSON point: coordinates are longitude, then latitude.</summary>
    public class Geometry
    {
        public string Type { get; set; } = "Point";
        public double[] Coordinates { get; set; }

        public Point GetPoint()
        {
            return Coordinates?.Length >= 2 ? new Point { Longitude = Coordinates[0], Latitude = Coordinates[1] } : null;
        }
    }
}
