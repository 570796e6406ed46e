/*
 * Internal contract for sending a batch of LPR assets, passed in as a list.
 */
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic
{
    internal interface IAssetSender
    {
        void SendLprAsset( List<LprAsset> assets );
    }
}
