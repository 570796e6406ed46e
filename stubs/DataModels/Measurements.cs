// Stand-in for the company library Braroro.Elvovia.TC.Libs.DataModels: measurements, plate transactions, alarms and diagnostics.
using System;
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.DataModels.Geography;

namespace Braroro.Elvovia.TC.Libs.DataModels
{
    public enum MeasurementType { Counter, TrafficSurveillance, LicensePlateReadingEvent }

    public enum SampleType { Counter, LicensePlateText, LicensePlateImage, ContextImage }

    public enum SampleUnitType { Unitless }

    public enum DataSourceType { Sampler }

    public record DataSource( DataSourceType Type, string Name );

    public record SampleTypeInfo( SampleType Type, SampleUnitType Unit = SampleUnitType.Unitless );

    public class Sample
    {
        public DataSource Origin { get; set; }
        public SampleTypeInfo Type { get; set; }
        public object Value { get; set; }
        public DateTime SampleTime { get; set; }
        public int Period { get; set; }
        public int Accuracy { get; set; }
        public Geometry Geometry { get; set; }
    }

    public class Measurement
    {
        public string AssociatedAsset { get; set; }
        public DateTime MeasurementTime { get; set; }
        public MeasurementType Type { get; set; }
        public List<Sample> Samples { get; set; }
    }

    public class MeasurementCollection : List<Measurement>
    {
        public MeasurementCollection()
        {
        }

        public MeasurementCollection( IEnumerable<Measurement> measurements ) : base( measurements )
        {
        }

        public MeasurementCollection( Measurement measurement ) : base( new[] { measurement } )
        {
        }
    }

    public class LprTransactionLite
    {
        public long Id { get; set; }
        public bool PlateRecognition { get; set; }
        public string CameraId { get; set; }
        public string PlateNumber { get; set; }
        public string PlateCountry { get; set; }
        public DateTime TransactionDateTime { get; set; }
        public DateTime DetectionDateTime { get; set; }
        public int Confidence { get; set; }
        public string TransactionId { get; set; }
        public byte[] PlateImage { get; set; }
        public string PlateCoordinates { get; set; }
        public string PlateType { get; set; }
    }

    public class LprTransactionFull : LprTransactionLite
    {
        public byte[] OverviewImage { get; set; }
    }

    public class Parameter
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class Alarm
    {
        public string Uid { get; set; }
        public string AssociatedAsset { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string ExternalId { get; set; }
        public List<Parameter> Parameters { get; set; }
    }

    public class AlarmCollection : List<Alarm>
    {
        public AlarmCollection()
        {
        }

        public AlarmCollection( IEnumerable<Alarm> alarms ) : base( alarms )
        {
        }
    }

    public enum WellKnownDetectionUnitStatusType { Unknown, TrafficOn, TrafficOff, TransmissionFailure }

    public enum WellKnownTrafficDetectorStatusType { Unknown, Idle, Offline, OperationFault }

    public class DiagnosticStatus
    {
        public string AssociatedAsset { get; set; }
        public DateTime StatusTime { get; set; }
        public DateTime LastUpdateTime { get; set; }
        public int Status { get; set; }
    }

    public class DiagnosticStatusCollection
    {
        public List<DiagnosticStatus> Items { get; set; }
    }
}
