/*
 * Defines the column layout of the OpayoTransaction table: nopCommerce invokes MapEntity on this
 * builder while creating the table, and each chained WithColumn call adds one column with its
 * type, length and nullability. Store, order and customer identifiers, card and 3-D Secure
 * results, amounts and lifecycle timestamps all sit on one row.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;

namespace MelveVo.Plugin.Payments.OpayoPayment.Data
{
    public class OpayoTransactionBuilder : NopEntityBuilder<OpayoTransaction>
    {
        public override void MapEntity(CreateTableExpressionBuilder table)
        {
            // Token, VendorTxCode, CardIdentifier and CurrencyCode are the only string columns
            // marked NotNullable, so a row needs a value for each of them before it can be stored.
            table
                .WithColumn(nameof(OpayoTransaction.StoreId)).AsInt32()
                .WithColumn(nameof(OpayoTransaction.OrderId)).AsInt32()
                .WithColumn(nameof(OpayoTransaction.CustomerId)).AsInt32()
                .WithColumn(nameof(OpayoTransaction.OrderGuid)).AsGuid()
                .WithColumn(nameof(OpayoTransaction.Token)).AsString(32).NotNullable()
                .WithColumn(nameof(OpayoTransaction.VendorTxCode)).AsString(40).NotNullable()
                .WithColumn(nameof(OpayoTransaction.CardIdentifier)).AsString(64).NotNullable()
                .WithColumn("TransactionId").AsString(64).Nullable()
                .WithColumn(nameof(OpayoTransaction.TransactionType)).AsString(20).Nullable()
                .WithColumn(nameof(OpayoTransaction.IsTest)).AsBoolean()
                .WithColumn(nameof(OpayoTransaction.VendorName)).AsString(15).Nullable()
                .WithColumn(nameof(OpayoTransaction.OrderProcessed)).AsBoolean()
                .WithColumn(nameof(OpayoTransaction.AmountMinor)).AsInt64()
                .WithColumn(nameof(OpayoTransaction.ReleasedAmountMinor)).AsInt64()
                .WithColumn("RefundedAmountMinor").AsInt64()
                .WithColumn(nameof(OpayoTransaction.CurrencyCode)).AsString(3).NotNullable()
                .WithColumn(nameof(OpayoTransaction.Exponent)).AsInt32()
                .WithColumn(nameof(OpayoTransaction.StatusId)).AsInt32()
                .WithColumn(nameof(OpayoTransaction.OpayoStatus)).AsString(20).Nullable()
                .WithColumn(nameof(OpayoTransaction.StatusCode)).AsString(10).Nullable()
                .WithColumn(nameof(OpayoTransaction.StatusDetail)).AsString(500).Nullable()
                .WithColumn(nameof(OpayoTransaction.BankAuthorisationCode)).AsString(20).Nullable()
                .WithColumn(nameof(OpayoTransaction.RetrievalReference)).AsString(30).Nullable()
                .WithColumn(nameof(OpayoTransaction.CardType)).AsString(30).Nullable()
                .WithColumn(nameof(OpayoTransaction.LastFourDigits)).AsString(4).Nullable()
                .WithColumn(nameof(OpayoTransaction.ExpiryDate)).AsString(4).Nullable()
                .WithColumn(nameof(OpayoTransaction.ThreeDSecureStatus)).AsString(30).Nullable()
                .WithColumn(nameof(OpayoTransaction.AvsCvcStatus)).AsString(30).Nullable()
                .WithColumn(nameof(OpayoTransaction.AcsUrl)).AsString(2048).Nullable()
                .WithColumn(nameof(OpayoTransaction.FromPayPage)).AsBoolean()
                .WithColumn(nameof(OpayoTransaction.CheckAttempts)).AsInt32()
                .WithColumn(nameof(OpayoTransaction.CReq)).AsString(int.MaxValue).Nullable()
                .WithColumn(nameof(OpayoTransaction.ErrorMessage)).AsString(500).Nullable()
                .WithColumn(nameof(OpayoTransaction.CreatedOnUtc)).AsDateTime2()
                .WithColumn(nameof(OpayoTransaction.UpdatedOnUtc)).AsDateTime2()
                .WithColumn(nameof(OpayoTransaction.NextCheckOnUtc)).AsDateTime2().Nullable()
                .WithColumn(nameof(OpayoTransaction.ChallengeIssuedOnUtc)).AsDateTime2().Nullable()
                .WithColumn(nameof(OpayoTransaction.SettledOnUtc)).AsDateTime2().Nullable()
                .WithColumn(nameof(OpayoTransaction.VoidedOnUtc)).AsDateTime2().Nullable();
        }
    }
}
