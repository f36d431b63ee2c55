// Stand-in for nopCommerce (the host): schedule tasks kept in the task table.

namespace Nop.Services.ScheduleTasks
{
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByTypeAsync(string type);

        Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);

        Task InsertTaskAsync(ScheduleTask task);

        Task DeleteTaskAsync(ScheduleTask task);
    }

    /// <summary>
    /// Unlike nopCommerce, whose service methods are virtual, this stub's methods are not, so a
    /// derived service cannot override them.
    /// </summary>
    public class ScheduleTaskService : IScheduleTaskService
    {
        protected readonly IRepository<ScheduleTask> _taskRepository;

        public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
        {
            _taskRepository = taskRepository;
        }

        public Task<ScheduleTask> GetTaskByTypeAsync(string type) =>
            _taskRepository.Table.FirstOrDefaultAsync(t => t.Type == type);

        public async Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false) =>
            await _taskRepository.Table.Where(t => showHidden || t.Enabled).ToListAsync();

        public Task InsertTaskAsync(ScheduleTask task) => _taskRepository.InsertAsync(task);

        public Task DeleteTaskAsync(ScheduleTask task) => _taskRepository.DeleteAsync(task);
    }

    public static class NopTaskDefaults
    {
        public static string ScheduleTaskPath => "scheduletask/runtask";
    }
}
