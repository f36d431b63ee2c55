using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain.Details;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Integrations.Providers.Abstract;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Abstract;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Report;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Sources;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Trails;
using LinqToDB;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators
{
    public partial class OrderMigrator : EntityMigratorBase
    {
    }
}
