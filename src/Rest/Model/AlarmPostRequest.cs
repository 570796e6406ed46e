using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Rest.Model
{
    /// <summary>
    /// The body of an alarm post: the alarms of one asset, with its GUID and type.
    /// </summary>
    public class AlarmPostRequest
    {
        public AlarmCollection Alarms { get; set; }
        public string AssetGuid { get; set; }
        public AssetType AssetType { get; set; }
    }
}
