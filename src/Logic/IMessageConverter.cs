using System;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.TattileAdapter.DataModel;


namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic
{
    internal interface IMessageConverter
    {
        /// <summary>
        /// Builds a plate transaction from a camera message using the adjusted timestamp.
        /// </summary>
        LprTransaction ConvertToLpr( MessageData retrievedData, Asset asset, DateTime timeStamp );

        /// <summary>
        /// Converts the <see cref="MessageData"/> to a <see cref="Measurement"/>.
        /// </summary>
        /// <param name="data">The <see cref="MessageData"/> with the data retrieved from TCP connection.</param>
        /// <param name="asset">The asset to convert to.</param>
        /// <param name="timeStamp">The adjusted timestamp.</param>
        Measurement ConvertToViolation( MessageData data, Asset asset, DateTime timeStamp );

        /// <summary>
        /// Converts the <see cref="MessageData"/> to a <see cref="Measurement"/>.
        /// </summary>
        /// <param name="data">The <see cref="MessageData"/> with the data retrieved from TCP connection.</param>
        /// <param name="asset">The asset to convert to.</param>
        /// <param name="timeStamp">The adjusted timestamp.</param>
        Measurement ConvertToPlateMeasurement( MessageData data, Asset asset, DateTime timeStamp );
    }
}
