using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.OpayoPayment.Models
{
    /// <summary>
    /// Represents an order details block model
    /// </summary>
    public record OrderDetailsBlockModel : BaseNopModel
    {
        #region Ctor
        
        public OrderDetailsBlockModel()
        {
            Transactions = new List<OrderDetailsTransactionModel>();
            Refunds = new List<OrderDetailsRefundModel>();
        }

        #endregion
        
        #region Properties

        /// <summary>
        /// Gets or sets the order identifier
        /// </summary>
        public int OrderId { get; set; }

        /// <summary>
        /// Gets a value indicating whether the order status can be refreshed
        /// </summary>
        public bool CanRefresh { get; set; }

        /// <summary>
        /// Gets or sets the refresh URL
        /// </summary>
        public string RefreshUrl { get; set; }

        /// <summary>
        /// Gets or sets the hide block attribute name
        /// </summary>
        public string HideBlockAttributeName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to hide the block
        /// </summary>
        public bool HideBlock { get; set; }

        /// <summary>
        /// Gets or sets the transactions
        /// </summary>
        public IList<OrderDetailsTransactionModel> Transactions { get; set; }

        /// <summary>
        /// Gets or sets the refunds
        /// </summary>
        public IList<OrderDetailsRefundModel> Refunds { get; set; }

        #endregion
    }
}
