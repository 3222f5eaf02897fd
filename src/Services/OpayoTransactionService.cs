/*
 * Persists Opayo payment transactions and refunds through two injected repositories and answers
 * the lookups other code needs: by id, token, card identifier, order and due-for-check time. Every
 * insert and update first runs the entity through a normalizer that trims over-long strings in
 * place, and transaction writes also stamp UTC timestamps. TryClaimAsync moves a row between
 * statuses with a single conditional update, so concurrent callers can use it as a lock before
 * acting on a row.
 */
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using Nop.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LinqToDB;
using LinqToDB.Async;

namespace MelveVo.Plugin.Payments.OpayoPayment.Services
{
    /// <summary>
    /// Concrete CRUD-and-search service backing the persistence boundary for
    /// Opayo transactions and refunds.
    /// </summary>
    public class OpayoTransactionService : IOpayoTransactionService
    {
        /// <summary>
        /// Transactions and refunds live in separate repositories; each method reads or writes only
        /// through one of them.
        /// </summary>
        private readonly IRepository<OpayoTransaction> _transactionRepository;
        private readonly IRepository<OpayoRefund> _refundRepository;

        #region Ctor

        /// <summary>
        /// Both repositories are stored as given; nothing here checks them for null.
        /// </summary>
        public OpayoTransactionService(
            IRepository<OpayoTransaction> transactionRepository,
            IRepository<OpayoRefund> refundRepository)
        {
            _transactionRepository = transactionRepository;
            _refundRepository = refundRepository;
        }

        #endregion

        #region Validation helpers

        /// <summary>
        /// Truncates the input string to at most <paramref name="maxLength"/>
        /// characters.
        /// </summary>
        private static string Trunc(string value, int maxLength)
        {
            // Null is passed through untouched, so callers decide whether a missing value becomes
            // empty; the normalizers below rely on this.
            if (value is null)
            {
                return value;
            }

            // Returns the prefix of length maxLength when the string is longer, otherwise the same
            // string. For example, "ABCDEFG" with a limit of 3 gives "ABC", and "AB" stays "AB".
            return value.Length <= maxLength ? value : value[..maxLength];
        }

        /// <summary>
        /// Mutates the entity in place so that no string exceeds its fixed cap before it is saved.
        /// </summary>
        private static void ValidateAndNormalizeTransaction(OpayoTransaction txn)
        {
            // Token, VendorTxCode, CardIdentifier and CurrencyCode are coerced from null to empty,
            // so after normalization they are never null. The other fields keep null.
            txn.Token = Trunc(txn.Token ?? string.Empty, 32);
            txn.VendorTxCode = Trunc(txn.VendorTxCode ?? string.Empty, 40);
            txn.CardIdentifier = Trunc(txn.CardIdentifier ?? string.Empty, 64);
            txn.TransactionId = Trunc(txn.TransactionId, 64);
            txn.TransactionType = Trunc(txn.TransactionType, 20);
            txn.VendorName = Trunc(txn.VendorName, 15);
            txn.CurrencyCode = Trunc(txn.CurrencyCode ?? string.Empty, 3);
            txn.OpayoStatus = Trunc(txn.OpayoStatus, 20);
            txn.StatusCode = Trunc(txn.StatusCode, 10);
            txn.StatusDetail = Trunc(txn.StatusDetail, 500);
            txn.BankAuthorisationCode = Trunc(txn.BankAuthorisationCode, 20);
            txn.RetrievalReference = Trunc(txn.RetrievalReference, 30);
            txn.CardType = Trunc(txn.CardType, 30);
            txn.LastFourDigits = Trunc(txn.LastFourDigits, 4);
            txn.ExpiryDate = Trunc(txn.ExpiryDate, 4);
            txn.ThreeDSecureStatus = Trunc(txn.ThreeDSecureStatus, 30);
            txn.AvsCvcStatus = Trunc(txn.AvsCvcStatus, 30);
            txn.AcsUrl = Trunc(txn.AcsUrl, 2_048);
        }

        /// <summary>
        /// Does the same job for refunds, but only VendorTxCode is coerced from null to empty.
        /// </summary>
        private static void ValidateAndNormalizeRefund(OpayoRefund refund)
        {
            refund.VendorTxCode = Trunc(refund.VendorTxCode ?? string.Empty, 40);
            refund.RefundTransactionId = Trunc(refund.RefundTransactionId, 64);
            refund.CurrencyCode = Trunc(refund.CurrencyCode, 3);
            refund.StatusCode = Trunc(refund.StatusCode, 10);
            refund.StatusDetail = Trunc(refund.StatusDetail, 500);
        }

        #endregion

        #region Transactions

        public virtual async Task InsertTransactionAsync(OpayoTransaction transaction)
        {
            ArgumentNullException.ThrowIfNull(transaction);

            // One timestamp is captured so a new row's CreatedOnUtc and UpdatedOnUtc are identical
            // unless the caller already set CreatedOnUtc.
            var now = DateTime.UtcNow;
            if (transaction.CreatedOnUtc == default)
            {
                transaction.CreatedOnUtc = now;
            }
            transaction.UpdatedOnUtc = now;

            // Normalization runs after the timestamps and right before the write, so the caller's
            // object is changed even if the insert then fails.
            ValidateAndNormalizeTransaction(transaction);
            await _transactionRepository.InsertAsync(transaction, false);
        }

        public virtual async Task UpdateTransactionAsync(OpayoTransaction transaction)
        {
            ArgumentNullException.ThrowIfNull(transaction);

            // Only UpdatedOnUtc is refreshed here; CreatedOnUtc is left as loaded.
            transaction.UpdatedOnUtc = DateTime.UtcNow;
            ValidateAndNormalizeTransaction(transaction);
            await _transactionRepository.UpdateAsync(transaction, false);
        }

        public virtual async Task<OpayoTransaction> GetTransactionByIdAsync(int id)
        {
            // Non-positive ids return null without querying.
            if (id <= 0)
            {
                return null;
            }

            return await _transactionRepository.Table
                .FirstOrDefaultAsync(t => t.Id == id);
        }

        public virtual async Task<OpayoTransaction> GetTransactionByTokenAsync(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            // The lookup value is trimmed and lowercased, then compared for exact equality with
            // the stored Token. Any value that is not 32 characters after trimming returns null
            // without touching the database.
            var normalizedToken = token.Trim().ToLowerInvariant();
            if (normalizedToken.Length != 32)
            {
                return null;
            }

            return await _transactionRepository.Table
                .FirstOrDefaultAsync(t => t.Token == normalizedToken);
        }

        public virtual async Task<OpayoTransaction> GetTransactionByCardIdentifierAsync(string cardIdentifier)
        {
            if (string.IsNullOrWhiteSpace(cardIdentifier))
            {
                return null;
            }

            // Surrounding whitespace is removed but case is kept, unlike the token lookup.
            var trimmed = cardIdentifier.Trim();

            return await _transactionRepository.Table
                .FirstOrDefaultAsync(t => t.CardIdentifier == trimmed);
        }

        public virtual async Task<IList<OpayoTransaction>> GetTransactionsByOrderGuidAsync(Guid orderGuid)
        {
            // An empty Guid returns a new empty list without a query. Results come newest first,
            // and Id breaks ties between rows with equal CreatedOnUtc.
            if (orderGuid == Guid.Empty)
            {
                return new List<OpayoTransaction>();
            }

            return await _transactionRepository.Table
                .Where(t => t.OrderGuid == orderGuid)
                .OrderByDescending(t => t.CreatedOnUtc)
                .ThenByDescending(t => t.Id)
                .ToListAsync();
        }

        public virtual async Task<IList<OpayoTransaction>> GetTransactionsByOrderIdAsync(int orderId)
        {
            if (orderId <= 0)
            {
                return new List<OpayoTransaction>();
            }

            return await _transactionRepository.Table
                .Where(t => t.OrderId == orderId)
                .OrderByDescending(t => t.CreatedOnUtc)
                .ThenByDescending(t => t.Id)
                .ToListAsync();
        }

        public virtual async Task<IList<OpayoTransaction>> GetDueTransactionsAsync(
            DateTime nowUtc,
            int maxCount)
        {
            // A row is due when NextCheckOnUtc is set, is at or before nowUtc, and the status is
            // one of the five listed. The earliest due rows come first, with Id as the tiebreak.
            var query = _transactionRepository.Table.Where(t =>
                t.NextCheckOnUtc != null &&
                t.NextCheckOnUtc <= nowUtc &&
                (t.StatusId == (int)OpayoTransactionStatus.ChallengePending ||
                 t.StatusId == (int)OpayoTransactionStatus.Completing ||
                 t.StatusId == (int)OpayoTransactionStatus.Unknown ||
                 t.StatusId == (int)OpayoTransactionStatus.Authorized ||
                 t.StatusId == (int)OpayoTransactionStatus.Paid))
                .OrderBy(t => t.NextCheckOnUtc)
                .ThenBy(t => t.Id);

            // A non-positive maxCount falls back to 50. For example, 0 gives 50 rows at most,
            // while 10 gives 10.
            var take = maxCount > 0 ? maxCount : 50;

            return await query.Take(take).ToListAsync();
        }

        public virtual async Task<bool> TryClaimAsync(
            int rowId,
            OpayoTransactionStatus from,
            OpayoTransactionStatus to)
        {
            // Non-positive row ids are rejected before any update is sent.
            if (rowId <= 0)
            {
                return false;
            }

            var fromId = (int)from;
            var toId = (int)to;
            var now = DateTime.UtcNow;

            // Atomic UPDATE ... WHERE - only one caller can move the row
            // out of the expected status.
            var updated = await _transactionRepository.Table
                .Where(t => t.Id == rowId && t.StatusId == fromId)
                .Set(t => t.StatusId, toId)
                .Set(t => t.UpdatedOnUtc, now)
                .UpdateAsync();

            // True only when exactly one row changed. If two callers race from ChallengePending to
            // Completing, the second caller's filter no longer matches, it updates 0 rows and gets
            // false.
            return updated == 1;
        }

        /// <summary>
        /// The result counts rows with this id that were issued a challenge and have since left
        /// ChallengePending; transactionId is not range-checked.
        /// </summary>
        public virtual async Task<int> GetNotificationCountAsync(int transactionId)
        {
            // A challenge completion that comes back moves the challenged row
            // off ChallengePending (claimed as Completing, then its result).
            return await _transactionRepository.Table
                .CountAsync(t => t.Id == transactionId &&
                    t.ChallengeIssuedOnUtc != null &&
                    t.StatusId != (int)OpayoTransactionStatus.ChallengePending);
        }

        #endregion

        #region Refunds

        public virtual async Task InsertRefundAsync(OpayoRefund refund)
        {
            ArgumentNullException.ThrowIfNull(refund);

            // Refunds get CreatedOnUtc only when it is unset; they have no UpdatedOnUtc handling
            // here.
            if (refund.CreatedOnUtc == default)
            {
                refund.CreatedOnUtc = DateTime.UtcNow;
            }

            ValidateAndNormalizeRefund(refund);
            await _refundRepository.InsertAsync(refund, false);
        }

        public virtual async Task UpdateRefundAsync(OpayoRefund refund)
        {
            ArgumentNullException.ThrowIfNull(refund);

            // Updating a refund leaves its timestamps unchanged and only re-applies the string
            // caps.
            ValidateAndNormalizeRefund(refund);
            await _refundRepository.UpdateAsync(refund, false);
        }

        public virtual async Task<IList<OpayoRefund>> GetRefundsByOrderIdAsync(int orderId)
        {
            // Non-positive order ids return an empty list. Otherwise results come newest first,
            // with Id as the tiebreak.
            if (orderId <= 0)
            {
                return new List<OpayoRefund>();
            }

            return await _refundRepository.Table
                .Where(r => r.OrderId == orderId)
                .OrderByDescending(r => r.CreatedOnUtc)
                .ThenByDescending(r => r.Id)
                .ToListAsync();
        }

        #endregion
    }
}
