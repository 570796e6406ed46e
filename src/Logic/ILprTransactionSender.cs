using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic
{
    /// <summary>
    /// Sends plate transactions, violations and asset collection measurements.
    /// </summary>
    public interface ILprTransactionSender
    {
        void SendLprAssetCollection( Measurement measurement );
        void SendViolation( Measurement measurement );

        /// <summary>
        /// Returns whether the transaction was valid and each form was sent or backed up.
        /// </summary>
        bool SendTransaction( LprTransaction lpr );
    }
}
