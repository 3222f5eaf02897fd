/*
 * Builds the plugin's database schema through FluentMigrator as a nopCommerce migration: Up
 * creates the transaction and refund tables from their entity mappings, then adds unique and
 * lookup indexes on each. Every create step is guarded by an existence check, so running Up again,
 * or against a partly built schema, only adds what is missing. Down removes both tables.
 */
using FluentMigrator;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Payments.OpayoPayment.Data;

/// <summary>
/// Creates the plugin’s tables and indexes if they don't already exist (idempotent).
/// </summary>
[NopMigration("2026/12/11 19:47:23:6183925", "MelveVo.OpayoPayment base schema", MigrationProcessType.NoMatter)]
public class SchemaMigration : Migration
{
    /// <summary>
    /// The existence checks look for tables by these names, so they must match the names TableFor
    /// gives each entity's table.
    /// </summary>
    const string Tx = "ZENDATRA_OpayoTransaction";
    const string Rf = "ZENDATRA_OpayoRefund";

    public override void Up()
    {
        // Create entity tables
        if (!Schema.Table(Tx).Exists()) Create.TableFor<OpayoTransaction>();
        // Tables are created before any index step because every index step checks and targets
        // these tables.
        if (!Schema.Table(Rf).Exists()) Create.TableFor<OpayoRefund>();

        // OpayoTransaction indexes
        if (!Schema.Table(Tx).Index("UX_ZENDATRA_Opayo_VendorTxCode").Exists())
            Create.Index("UX_ZENDATRA_Opayo_VendorTxCode").OnTable(Tx).OnColumn(nameof(OpayoTransaction.VendorTxCode)).Ascending().WithOptions().Unique();

        // Unique, so two transaction rows cannot hold the same CardIdentifier value.
        if (!Schema.Table(Tx).Index("UX_ZENDATRA_Opayo_CustomerGuid").Exists())
            Create.Index("UX_ZENDATRA_Opayo_CustomerGuid").OnTable(Tx).OnColumn(nameof(OpayoTransaction.CardIdentifier)).Ascending().WithOptions().Unique();

        // Non-clustered lookup on NextCheckOnUtc, the time column the composite index below also
        // uses.
        if (!Schema.Table(Tx).Index("UX_ZENDATRA_Opayo_NextAttempt_Time").Exists())
            Create.Index("UX_ZENDATRA_Opayo_NextAttempt_Time").OnTable(Tx).OnColumn(nameof(OpayoTransaction.NextCheckOnUtc)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(Tx).Index("IX_ZENDATRA_Opayo_OrderId").Exists())
            Create.Index("IX_ZENDATRA_Opayo_OrderId").OnTable(Tx).OnColumn(nameof(OpayoTransaction.OrderId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(Tx).Index("IX_ZENDATRA_Opayo_Status").Exists())
            Create.Index("IX_ZENDATRA_Opayo_Status").OnTable(Tx).OnColumn(nameof(OpayoTransaction.StatusId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(Tx).Index("IX_ZENDATRA_Opayo_VpsTxId").Exists())
            Create.Index("IX_ZENDATRA_Opayo_VpsTxId").OnTable(Tx).OnColumn(nameof(OpayoTransaction.TransactionId)).Ascending().WithOptions().NonClustered();

        // Composite key with StatusId first, then NextCheckOnUtc, so one index can serve a status
        // filter combined with a next-check time range.
        if (!Schema.Table(Tx).Index("IX_ZENDATRA_Opayo_LastQuery").Exists())
            Create.Index("IX_ZENDATRA_Opayo_LastQuery").OnTable(Tx).OnColumn(nameof(OpayoTransaction.StatusId)).Ascending().OnColumn(nameof(OpayoTransaction.NextCheckOnUtc)).Ascending().WithOptions().NonClustered();

        // OpayoRefund indexes
        if (!Schema.Table(Rf).Index("IX_ZENDATRA_Opayo_Refund_OrderId").Exists())
            Create.Index("IX_ZENDATRA_Opayo_Refund_OrderId").OnTable(Rf).OnColumn(nameof(OpayoRefund.OrderId)).Ascending().WithOptions().NonClustered();

        // Links refund rows to their payment row through PaymentRowId for lookup.
        if (!Schema.Table(Rf).Index("IX_ZENDATRA_Opayo_Refund_TxId").Exists())
            Create.Index("IX_ZENDATRA_Opayo_Refund_TxId").OnTable(Rf).OnColumn(nameof(OpayoRefund.PaymentRowId)).Ascending().WithOptions().NonClustered();

        // Unique constraint on OpayoRefund.VendorTxCode
        if (!Schema.Table(Rf).Index("UX_ZENDATRA_Opayo_Refund_VendorTxCode").Exists())
            Create.Index("UX_ZENDATRA_Opayo_Refund_VendorTxCode").OnTable(Rf).OnColumn(nameof(OpayoRefund.VendorTxCode)).Ascending().WithOptions().Unique();
    }

    public override void Down()
    {
        // Refunds are dropped before transactions, the reverse of creation order. Dropping a table
        // also drops its indexes, so no separate index deletes are needed.
        if (Schema.Table(Rf).Exists()) Delete.Table(Rf);
        if (Schema.Table(Tx).Exists()) Delete.Table(Tx);
    }
}
