using System;
using System.Collections.Generic;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Core.Crypto;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain.Entities.Wix;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Common;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.MapResolver;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Tax;
using Nop.Services.Directory;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// One source order line ready to be written, with its target order and product ids already
    /// resolved; the properties can be set only when the object is created.
    /// </summary>
    private sealed class PreparedItem
    {
        public WixOrderItem SourceItem { get; init; }
        public object SourceLineKey { get; init; }
        public string LineKey { get; init; }
        public int TargetOrderId { get; init; }
        public int TargetProductId { get; init; }
        public Guid OrderItemGuid { get; init; }
        public bool IsPlaceholder { get; init; }
    }

    /// <summary>
    /// A source order prepared for writing, grouping the target Order with its billing agreements
    /// and lines.
    /// </summary>
    private sealed class PreparedOrder
    {
        public int MigrationId { get; init; }
        public object SourceKey { get; init; }
        public Order Entity { get; init; }
        public IList<BillingAgreement> BillingAgreements { get; init; }
        public IList<PreparedItem> Items { get; init; }
    }

    private sealed class PreparedProduct
    {
        public WixProduct Source { get; init; }
        public Product Target { get; init; }
    }

    /// <summary>
    /// A source refund paired with its target PaymentRefund and the id of the order it belongs to.
    /// </summary>
    private sealed class PreparedRefund
    {
        public int MigrationId { get; init; }
        public string WixOrderNumber { get; init; }
        public int TargetOrderId { get; init; }
        public WixPaymentRefund Source { get; init; }
        public PaymentRefund Target { get; init; }
    }
}
