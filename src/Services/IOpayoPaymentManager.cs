using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using Nop.Core.Domain.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.OpayoPayment.Services;

/// <summary>
/// Represents the Opayo payment manager
/// </summary>
public partial interface IOpayoPaymentManager
{
    #region Checkout payment

    /// <summary>
    /// Loads payment settings for the specified store
    /// </summary>
    /// <param name="storeId">Store identifier</param>
    /// <returns>Opayo payment settings</returns>
    Task<OpayoPaymentSettings> LoadSettingsAsync(int storeId);

    /// <summary>
    /// Checks whether Opayo payment is configured (all required setting values exist)
    /// </summary>
    /// <param name="settings">Settings to check</param>
    /// <returns>True if configured, otherwise false</returns>
    bool IsConfigured(OpayoPaymentSettings settings);

    /// <summary>
    /// Gets the Opayo credentials from payment settings
    /// </summary>
    /// <param name="settings">Payment settings</param>
    /// <param name="isTest">True to get test credentials, otherwise live</param>
    /// <returns>Opayo credentials</returns>
    OpayoCredentials GetCredentials(OpayoPaymentSettings settings, bool isTest);

    /// <summary>
    /// Gets the MyOpayo customer URL base
    /// </summary>
    /// <param name="isTest">True for the sandbox, otherwise live</param>
    /// <returns>MyOpayo base URL</returns>
    string GetMyOpayoUrl(bool isTest);

    /// <summary>
    /// Gets the Opayo-ready charge from the checkout payment request
    /// </summary>
    /// <param name="processPaymentRequest">Payment request</param>
    /// <param name="settings">Payment settings</param>
    /// <returns>Opayo charge</returns>
    Task<OpayoCharge> GetCheckoutChargeAsync(ProcessPaymentRequest processPaymentRequest, OpayoPaymentSettings settings);

    /// <summary>
    /// Gets the Opayo-ready charge from an already saved order
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="settings">Payment settings</param>
    /// <returns>Opayo charge</returns>
    Task<OpayoCharge> GetOrderChargeAsync(Order order, OpayoPaymentSettings settings);

    /// <summary>
    /// Gets a warning when the billing address is not in the Opayo format
    /// </summary>
    /// <param name="address">Billing address</param>
    /// <returns>Warning, or empty</returns>
    Task<string> GetBillingAddressWarningAsync(Nop.Core.Domain.Common.Address address);

    /// <summary>
    /// Creates an Opayo session key (Transactions POST /merchant-session-keys)
    /// </summary>
    /// <param name="storeId">Store identifier</param>
    /// <returns>Result with merchant session key, its expiry and error</returns>
    Task<(string merchantSessionKey, string expiry, string errorMessage)> CreateSessionKeyAsync(int storeId);

    /// <summary>
    /// Checks the account credentials (Vendor Name plus Integration Key/Password) for the environment
    /// </summary>
    /// <param name="credentials">Credentials to check</param>
    /// <returns>Whether they work, and an error message</returns>
    Task<(bool success, string errorMessage)> TestConnectionAsync(OpayoCredentials credentials);

    /// <summary>
    /// Pays at checkout
    /// </summary>
    /// <param name="processPaymentRequest">Payment request</param>
    /// <param name="card">Card data from the public form</param>
    /// <returns>Outcome</returns>
    Task<OpayoProcessOutcome> PayAtCheckoutAsync(ProcessPaymentRequest processPaymentRequest, OpayoCardData card);

    /// <summary>
    /// Pays an already saved order (re-post)
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="card">Card data from the public form</param>
    /// <returns>Outcome</returns>
    Task<OpayoProcessOutcome> PayOrderAsync(Order order, OpayoCardData card);

    /// <summary>
    /// Completes an Opayo challenge after the 3D Secure authentication completes
    /// </summary>
    /// <param name="token">Token from the callback</param>
    /// <param name="cRes">cRes from the challenge</param>
    /// <returns>Updated transaction</returns>
    Task<OpayoTransaction> CompleteChallengeAsync(string token, string cRes);

    /// <summary>
    /// Refreshes a transaction from Opayo
    /// </summary>
    /// <param name="row">Transaction</param>
    /// <returns>Updated transaction</returns>
    Task<OpayoTransaction> RefreshAsync(OpayoTransaction row);

    /// <summary>
    /// Processes the linked order of a transaction
    /// </summary>
    /// <param name="row">Transaction</param>
    /// <returns>Task</returns>
    Task ProcessOrderAsync(OpayoTransaction row);

    /// <summary>
    /// Links the transactions made at checkout to the saved order
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>Task</returns>
    Task LinkOrderAsync(Order order);

    /// <summary>
    /// Gets the Opayo activity for an order
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>Transactions</returns>
    Task<IList<OpayoTransaction>> GetOrderTransactionsAsync(Order order);

    /// <summary>
    /// Gets the message shown to the customer for a transaction
    /// </summary>
    /// <param name="row">Transaction</param>
    /// <returns>Customer message, or empty</returns>
    Task<string> GetCustomerMessageAsync(OpayoTransaction row);

    /// <summary>
    /// Checks whether an order can be re-posted
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>True if a re-post is allowed, otherwise false</returns>
    Task<bool> CanRePostAsync(Order order);

    /// <summary>
    /// Gets a printable description of a transaction's card fields
    /// </summary>
    /// <param name="row">Transaction</param>
    /// <returns>Card description, or empty</returns>
    Task<string> GetCardTextAsync(OpayoTransaction row);

    /// <summary>
    /// Refreshes the Opayo state for the transactions of an order
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>Whether every refresh succeeded, and the messages</returns>
    Task<(bool success, IList<string> messages)> RefreshOrderAsync(Order order);

    /// <summary>
    /// Reconciles unconfirmed transactions against Opayo
    /// </summary>
    /// <returns>Task</returns>
    Task ReconcileAsync();

    #endregion

    #region Payment method interface

    /// <summary>
    /// Capture payment
    /// </summary>
    /// <param name="capturePaymentRequest">Capture payment request</param>
    /// <returns>Task</returns>
    Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);

    /// <summary>
    /// Void payment
    /// </summary>
    /// <param name="voidPaymentRequest">Void payment request</param>
    /// <returns>Task</returns>
    Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);

    /// <summary>
    /// Refund payment
    /// </summary>
    /// <param name="refundPaymentRequest">Refund payment request</param>
    /// <returns>Task</returns>
    Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

    /// <summary>
    /// Gets the Opayo refunds for an order
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>Refunds</returns>
    Task<IList<OpayoRefund>> GetOrderRefundsAsync(Order order);

    /// <summary>
    /// Saves a note to the order
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="note">Note</param>
    /// <param name="error">Whether this is an error note</param>
    /// <returns>Task</returns>
    Task SaveOrderNoteAsync(Order order, string note, bool error = false);

    #endregion
}
