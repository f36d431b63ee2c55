using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Data;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Common;
using Nop.Data;
using Nop.Services.Seo;
using Nop.Services.ScheduleTasks;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Messages;
using System;
using System.Net.Mail;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;

/// <summary>
/// Signals that the migration was paused.
/// </summary>
public class MigrationPausedException : Exception
{
    public MigrationPausedException() : base(WixMigrationDefaults.PauseReason)
    {
    }
}

/// <summary>
/// Thrown by a step when cancellation is observed.
/// </summary>
public class MigrationCancelledException : OperationCanceledException
{
    public MigrationCancelledException() : base(WixMigrationDefaults.PauseReason)
    {
    }
}

/// <summary>
/// Thrown to skip one run step while allowing the run to continue.
/// </summary>
public class MigrationStepSkippedException : Exception
{
    public MigrationStepSkippedException(string message) : base(message)
    {
    }
}

/// <summary>
/// Thrown to skip the remaining steps of a run without failing it.
/// </summary>
public class MigrationStepAbortedException : Exception
{
    public MigrationStepAbortedException(string message) : base(message)
    {
    }
}
