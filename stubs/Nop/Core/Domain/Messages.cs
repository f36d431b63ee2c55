// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Messages;

public class EmailAccountSettings : ISettings
{
    public int DefaultEmailAccountId { get; set; }
}

public class EmailAccount : BaseEntity
{
    public string Email { get; set; }
}

public class NewsLetterSubscription : BaseEntity
{
    public Guid NewsLetterSubscriptionGuid { get; set; }

    public string Email { get; set; }

    public bool Active { get; set; }

    public int StoreId { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public int LanguageId { get; set; }

    public int TypeId { get; set; }
}

public class NewsLetterSubscriptionType : BaseEntity
{
    public int DisplayOrder { get; set; }

    public bool LimitedToStores { get; set; }
}

/// <summary>
/// nopCommerce's row also has a priority, send tries and a sent date, which this one lacks.
/// </summary>
public class QueuedEmail : BaseEntity
{
    public string From { get; set; }

    public string To { get; set; }

    public string ToName { get; set; }

    public string Subject { get; set; }

    public string Body { get; set; }

    public int EmailAccountId { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
