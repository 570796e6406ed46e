/*
 * Asynchronous contract for posting an alarm collection to the Omnia server for one asset,
 * identified by its GUID and asset type.
 */
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.Rest.Model;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Rest
{
  public interface IOmniaServerRestClient
  {
     Task PostAlarmAsync(AlarmCollection alarm, string assetGuid, AssetType assetType);
  }
}
