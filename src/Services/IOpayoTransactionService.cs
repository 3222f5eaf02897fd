using MelveVo.Plugin.Payments.OpayoPayment.Domain;

namespace MelveVo.Plugin.Payments.OpayoPayment.Services;

/// <summary>
/// Represents the Opayo transaction service
/// </summary>
public partial interface IOpayoTransactionService
{
    /// <summary>
    /// Inserts a transaction
    /// </summary>
    /// <param name="transaction">Transaction</param>
    /// <returns>Task</returns>
    Task InsertTransactionAsync(OpayoTransaction transaction);

    /// <summary>
    /// Updates a transaction
    /// </summary>
    /// <param name="transaction">Transaction</param>
    /// <returns>Task</returns>
    Task UpdateTransactionAsync(OpayoTransaction transaction);

    /// <summary>
    /// Gets a transaction by identifier
    /// </summary>
    /// <param name="id">Transaction row identifier</param>
    /// <returns>Transaction</returns>
    Task<OpayoTransaction> GetTransactionByIdAsync(int id);

    /// <summary>
    /// Gets a transaction by its 3-D Secure notification token
    /// </summary>
    /// <param name="token">Notification token</param>
    /// <returns>Transaction</returns>
    Task<OpayoTransaction> GetTransactionByTokenAsync(string token);

    /// <summary>
    /// Gets a transaction by its Opayo card identifier
    /// </summary>
    /// <param name="cardIdentifier">Card identifier</param>
    /// <returns>Transaction</returns>
    Task<OpayoTransaction> GetTransactionByCardIdentifierAsync(string cardIdentifier);

    /// <summary>
    /// Gets the transactions for an order guid
    /// </summary>
    /// <param name="orderGuid">Order guid</param>
    /// <returns>Transactions</returns>
    Task<IList<OpayoTransaction>> GetTransactionsByOrderGuidAsync(Guid orderGuid);

    /// <summary>
    /// Gets the transactions for an order
    /// </summary>
    /// <param name="orderId">Order identifier</param>
    /// <returns>Transactions</returns>
    Task<IList<OpayoTransaction>> GetTransactionsByOrderIdAsync(int orderId);

    /// <summary>
    /// Gets transactions that are due for a refresh
    /// </summary>
    /// <param name="nowUtc">Current time in UTC</param>
    /// <param name="maxCount">Maximum count</param>
    /// <returns>Due transactions</returns>
    Task<IList<OpayoTransaction>> GetDueTransactionsAsync(DateTime nowUtc, int maxCount);

    /// <summary>
    /// Claims a transaction, moving it from one status to another; false if already taken
    /// </summary>
    /// <param name="rowId">Transaction row identifier</param>
    /// <param name="from">Expected current status</param>
    /// <param name="to">New status</param>
    /// <returns>True if claimed, otherwise false</returns>
    Task<bool> TryClaimAsync(int rowId, OpayoTransactionStatus from, OpayoTransactionStatus to);

    /// <summary>
    /// Gets the number of 3-D Secure notifications received for a transaction
    /// </summary>
    /// <param name="transactionId">Transaction row identifier</param>
    /// <returns>1 once a challenge completion has come back for it, otherwise 0</returns>
    Task<int> GetNotificationCountAsync(int transactionId);

    /// <summary>
    /// Inserts a refund
    /// </summary>
    /// <param name="refund">Refund</param>
    /// <returns>Task</returns>
    Task InsertRefundAsync(OpayoRefund refund);

    /// <summary>
    /// Updates a refund
    /// </summary>
    /// <param name="refund">Refund</param>
    /// <returns>Task</returns>
    Task UpdateRefundAsync(OpayoRefund refund);

    /// <summary>
    /// Gets the refunds made against an order
    /// </summary>
    /// <param name="orderId">Order identifier</param>
    /// <returns>Refunds</returns>
    Task<IList<OpayoRefund>> GetRefundsByOrderIdAsync(int orderId);
}
