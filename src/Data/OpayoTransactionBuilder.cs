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
            table
                .WithColumn(nameof(OpayoTransaction.StoreId)).AsInt32()
                .WithColumn(nameof(OpayoTransaction.OrderId)).AsInt32()
                .WithColumn(nameof(OpayoTransaction.CustomerId)).AsInt32()
                .WithColumn(nameof(OpayoTransaction.OLDTransactionGUID)).AsGuid()
                .WithColumn(nameof(OpayoTransaction.NewOpayoTransactionGUID)).AsString(32).NotNullable()
                .WithColumn(nameof(OpayoTransaction.Reference)).AsString(40).NotNullable()
                .WithColumn(nameof(OpayoTransaction.CancelURL)).AsString(64).NotNullable()
                .WithColumn("BillingAddressId").AsString(64).Nullable()
                .WithColumn(nameof(OpayoTransaction.NotificationURL)).AsString(20).Nullable()
                .WithColumn(nameof(OpayoTransaction.IsTestMode)).AsBoolean()
                .WithColumn(nameof(OpayoTransaction.CardType)).AsString(15).Nullable()
                .WithColumn(nameof(OpayoTransaction.IsMITAgreement)).AsBoolean()
                .WithColumn(nameof(OpayoTransaction.MITAgreementType)).AsInt64()
                .WithColumn(nameof(OpayoTransaction.MITAgreementId)).AsInt64()
                .WithColumn("MITAgreementValue").AsInt64()
                .WithColumn(nameof(OpayoTransaction.CurrencyCode)).AsString(3).NotNullable()
                .WithColumn(nameof(OpayoTransaction.Amount)).AsInt32()
                .WithColumn(nameof(OpayoTransaction.BasketType)).AsInt32()
                .WithColumn(nameof(OpayoTransaction.FirstName)).AsString(20).Nullable()
                .WithColumn(nameof(OpayoTransaction.Surname)).AsString(10).Nullable()
                .WithColumn(nameof(OpayoTransaction.BillingAddress)).AsString(500).Nullable()
                .WithColumn(nameof(OpayoTransaction.BillingPostalCode)).AsString(20).Nullable()
                .WithColumn(nameof(OpayoTransaction.BillingCountry)).AsString(30).Nullable()
                .WithColumn(nameof(OpayoTransaction.BillingCity)).AsString(30).Nullable()
                .WithColumn(nameof(OpayoTransaction.DeliveryFirstName)).AsString(4).Nullable()
                .WithColumn(nameof(OpayoTransaction.DeliverySurname)).AsString(4).Nullable()
                .WithColumn(nameof(OpayoTransaction.DeliveryAddress)).AsString(30).Nullable()
                .WithColumn(nameof(OpayoTransaction.DeliveryPostalCode)).AsString(30).Nullable()
                .WithColumn(nameof(OpayoTransaction.DeliveryCity)).AsString(2048).Nullable()
                .WithColumn(nameof(OpayoTransaction.IsActive)).AsBoolean()
                .WithColumn(nameof(OpayoTransaction.RowVersion)).AsInt32();
        }
    }
}
