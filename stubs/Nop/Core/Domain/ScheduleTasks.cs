// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.

namespace Nop.Core.Domain.ScheduleTasks;

public class ScheduleTask : BaseEntity
{
    public bool Enabled { get; set; }

    public DateTime? LastEnabledUtc { get; set; }

    public int Seconds { get; set; }

    public string Name { get; set; }

    public string Type { get; set; }

    public bool StopOnError { get; set; }
}
