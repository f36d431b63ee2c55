// Stand-in for nopCommerce (the host): the system log.

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null);
    }

    public class Logger : ILogger
    {
        protected readonly IRepository<Log> _logRepository;

        public Logger(IRepository<Log> logRepository)
        {
            _logRepository = logRepository;
        }

        /// <summary>
        /// Unlike the host, this saves no log level, customer or page.
        /// </summary>
        public Task ErrorAsync(string message, Exception exception = null) =>
            _logRepository.InsertAsync(new Log { ShortMessage = message, FullMessage = exception?.ToString(), CreatedOnUtc = DateTime.UtcNow });
    }
}
