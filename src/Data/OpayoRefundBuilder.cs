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
            table
                .WithColumn(nameof(OpayoRefund.OpayoTransactionKey)).AsInt32()
                .WithColumn(nameof(OpayoRefund.OpayoTransactionId)).AsInt32()
                .WithColumn(nameof(OpayoRefund.NewOpayoTransactionGUID)).AsString(40).NotNullable()
                .WithColumn(nameof(OpayoRefund.OpayoRefundGUID)).AsString(64).Nullable()
                .WithColumn(nameof(OpayoRefund.DateTime)).AsInt64()
                .WithColumn(nameof(OpayoRefund.CurrencyCode)).AsString(3).Nullable()
                .WithColumn(nameof(OpayoRefund.RefundAmount)).AsDecimal(18, 4)
                .WithColumn(nameof(OpayoRefund.RefundType)).AsInt32()
                .WithColumn(nameof(OpayoRefund.StatusDetail)).AsString(10).Nullable()
                .WithColumn(nameof(OpayoRefund.UserResponse)).AsString(500).Nullable();
        }
    }
}
