using System;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.OpayoPayment.Models
{
    /// <summary>
    /// Represents a transaction details model
    /// </summary>
    public record OrderDetailsTransactionModel : BaseNopModel
    {
        #region Properties
        
        /// <summary>
        /// Gets or sets the vendor transaction code
        /// </summary>
        public string VendorTxCode { get; set; }
        
        /// <summary>
        /// Gets or sets the transaction identifier (assigned by Opayo)
        /// </summary>
        public string TransactionId { get; set; }

        /// <summary>
        /// Gets or sets the transaction type
        /// </summary>
        public string TransactionType { get; set; }

        /// <summary>
        /// Gets or sets the status of the transaction
        /// </summary>
        public string Status { get; set; }
        
        /// <summary>
        /// Gets or sets the opayo status detail for the transaction
        /// </summary>
        public string OpayoStatus { get; set; }

        /// <summary>
        /// Gets or sets the transaction amount
        /// </summary>
        public string Amount { get; set; }

        /// <summary>
        /// Gets or sets the masked card number used for the transaction
        /// </summary>
        public string Card { get; set; }

        /// <summary>
        /// Gets or sets the 3D Secure authorisation status
        /// </summary>
        public string ThreeDSecure { get; set; }

        /// <summary>
        /// Gets or sets the AVS/CV2 check
        /// </summary>
        public string AvsCvc { get; set; }

        /// <summary>
        /// Gets or sets the bank authorisation code
        /// </summary>
        public string BankAuthorisationCode { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the transaction was created
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the transaction occurred in the simulated environment
        /// </summary>
        public bool IsTest { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the transaction was authorised by SagePay pay page
        /// </summary>
        public bool FromPayPage { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the transaction was authorised by SagePay order payment
        /// </summary>
        public bool IsOrderPayment { get; set; }

        /// <summary>
        /// Gets or sets the Opayo admin URL
        /// </summary>
        public string MyOpayoUrl { get; set; }

        #endregion
    }
}
