/*
 * Maps the OpayoRefund entity to its database table for the nopCommerce data layer, which calls
 * MapEntity to add typed, sized columns to the table being created.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;

namespace MelveVo.Plugin.Payments.OpayoPayment.Data
{
    public class OpayoRefundBuilder : NopEntityBuilder<OpayoRefund>
    {
        public override void MapEntity(CreateTableExpressionBuilder table)
        {
            // VendorTxCode is the only string column marked NotNullable here; AmountMinor is a
            // 64-bit whole number kept next to Amount, a decimal with 18 digits and 4 after the
            // point, and CurrencyCode holds at most three characters.
            table
                .WithColumn(nameof(OpayoRefund.OrderId)).AsInt32()
                .WithColumn(nameof(OpayoRefund.PaymentRowId)).AsInt32()
                .WithColumn(nameof(OpayoRefund.VendorTxCode)).AsString(40).NotNullable()
                .WithColumn(nameof(OpayoRefund.RefundTransactionId)).AsString(64).Nullable()
                .WithColumn(nameof(OpayoRefund.AmountMinor)).AsInt64()
                .WithColumn(nameof(OpayoRefund.CurrencyCode)).AsString(3).Nullable()
                .WithColumn(nameof(OpayoRefund.Amount)).AsDecimal(18, 4)
                .WithColumn(nameof(OpayoRefund.StatusId)).AsInt32()
                .WithColumn(nameof(OpayoRefund.StatusCode)).AsString(10).Nullable()
                .WithColumn(nameof(OpayoRefund.StatusDetail)).AsString(500).Nullable()
                .WithColumn(nameof(OpayoRefund.CreatedOnUtc)).AsDateTime2();
        }
    }
}
