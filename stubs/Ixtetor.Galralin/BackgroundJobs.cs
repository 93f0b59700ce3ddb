// Stand-in for the application framework Ixtetor.Galralin, which no registry serves: background jobs, run
// in a scope of their own as they are queued.
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Galralin.BackgroundJobs
{
    public enum BackgroundJobPriority
    {
        Low = 5,
        Normal = 10,
        High = 15
    }

    public interface IAsyncBackgroundJob<TArgs>
    {
        Task ExecuteAsync(TArgs args);
    }

    public abstract class AsyncBackgroundJob<TArgs> : IAsyncBackgroundJob<TArgs>
    {
        public abstract Task ExecuteAsync(TArgs args);
    }

    public interface IBackgroundJobManager
    {
        /// <summary>Runs the job registered for TArgs and returns the id given to it.</summary>
        Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null);
    }

    public class BackgroundJobManager : IBackgroundJobManager
    {
        private readonly IServiceScopeFactory _scopeFactory;

        public BackgroundJobManager(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
        }

        public async Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null)
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IAsyncBackgroundJob<TArgs>>().ExecuteAsync(args).ConfigureAwait(false);
            return Guid.NewGuid().ToString("N");
        }
    }
}
