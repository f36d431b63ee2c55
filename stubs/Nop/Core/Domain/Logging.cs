// Stand-in for nopCommerce (the host): the system log row that ILogger writes.

namespace Nop.Core.Domain.Logging;

public class Log : BaseEntity
{
    public string ShortMessage { get; set; }

    public string FullMessage { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
