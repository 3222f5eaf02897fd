/*
 * Declares the Opayo Pi calls the payment manager makes, each taking the credentials to use. In
 * the shown callers, failures arrive as OpayoApiException, whose IsTransport flag separates a
 * dropped link from an answer Opayo gave.
 */
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Domain.Api;

namespace MelveVo.Plugin.Payments.OpayoPayment.Services;

/// <summary>
/// Calls the Opayo REST API ("Pi").
/// </summary>
public interface IOpayoApiClient
{
    Task<OpayoMerchantSessionKeyResponse> CreateMerchantSessionKeyAsync(OpayoCredentials credentials);

    Task<OpayoTransactionResponse> CreateTransactionAsync(OpayoCredentials credentials, OpayoTransactionRequest request);

    Task<OpayoTransactionResponse> CreateRefundAsync(OpayoCredentials credentials, OpayoRefundRequest request);

    Task<OpayoTransactionResponse> CompleteThreeDSChallengeAsync(OpayoCredentials credentials, string transactionId, string cRes);

    /// <summary>Null when Opayo does not know the transaction.</summary>
    Task<OpayoTransactionResponse> GetTransactionAsync(OpayoCredentials credentials, string transactionId);

    /// <summary>
    /// PAYMENT passes the stored minor amount and refunds pass converted minor units, while a
    /// release passes no amount.
    /// </summary>
    Task<OpayoInstructionResponse> CreateInstructionAsync(OpayoCredentials credentials, string transactionId, string instructionType, long? amount = null);
}
