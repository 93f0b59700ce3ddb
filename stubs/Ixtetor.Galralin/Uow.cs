// Stand-in for the application framework Ixtetor.Galralin, which no registry serves: the unit of work.
// Writes go to the in-memory store at once; what is deferred to the unit's completion (cache removals,
// events) runs when it completes and is dropped when it is disposed without completing.
namespace Ixtetor.Galralin.Uow
{
    public interface IUnitOfWork : IDisposable
    {
        Task CompleteAsync();

        void OnCompleted(Func<Task> handler);
    }

    public interface IUnitOfWorkManager
    {
        IUnitOfWork Current { get; }

        /// <summary>Starts a unit of work, or joins the current one unless requiresNew is set.</summary>
        IUnitOfWork Begin(bool requiresNew = false);
    }

    /// <summary>Runs the method of an event handler or job inside a unit of work.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class UnitOfWorkAttribute : Attribute
    {
    }

    public class UnitOfWorkManager : IUnitOfWorkManager
    {
        private static readonly AsyncLocal<UnitOfWork> _current = new();

        public IUnitOfWork Current => _current.Value;

        public IUnitOfWork Begin(bool requiresNew = false)
        {
            if (!requiresNew && _current.Value != null)
            {
                return new JoinedUnitOfWork(_current.Value);
            }
            var unitOfWork = new UnitOfWork(_current.Value);
            _current.Value = unitOfWork;
            return unitOfWork;
        }

        private class UnitOfWork : IUnitOfWork
        {
            private readonly List<Func<Task>> _completedHandlers = new();
            private readonly UnitOfWork _outer;
            private bool _disposed;

            public UnitOfWork(UnitOfWork outer)
            {
                _outer = outer;
            }

            public void OnCompleted(Func<Task> handler) => _completedHandlers.Add(handler);

            public async Task CompleteAsync()
            {
                // A handler may defer more work; it runs in the same pass.
                for (var i = 0; i < _completedHandlers.Count; i++)
                {
                    await _completedHandlers[i]().ConfigureAwait(false);
                }
                _completedHandlers.Clear();
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                _completedHandlers.Clear();
                if (_current.Value == this)
                {
                    _current.Value = _outer;
                }
            }
        }

        private class JoinedUnitOfWork : IUnitOfWork
        {
            private readonly IUnitOfWork _outer;

            public JoinedUnitOfWork(IUnitOfWork outer)
            {
                _outer = outer;
            }

            public void OnCompleted(Func<Task> handler) => _outer.OnCompleted(handler);

            public Task CompleteAsync() => Task.CompletedTask;

            public void Dispose()
            {
            }
        }
    }
}
