using System;
using System.Threading;
using Ixtetor.Galralin.DependencyInjection;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public class CurrentDevice : ICurrentDevice, ITransientDependency
{
    /// <summary>
    /// Static so every transient instance shares it; AsyncLocal keeps a separate value per async
    /// flow.
    /// </summary>
    private static readonly AsyncLocal<Guid?> CurrentId = new();

    public Guid? Id => CurrentId.Value;

    /// <summary>
    /// Disposing the result restores the previous id, so nested changes must be disposed innermost
    /// first.
    /// </summary>
    public IDisposable Change(Guid? id)
    {
        var previous = CurrentId.Value;
        CurrentId.Value = id;
        return new Restore(() => CurrentId.Value = previous);
    }

    private sealed class Restore : IDisposable
    {
        private readonly Action _action;

        public Restore(Action action)
        {
            _action = action;
        }

        public void Dispose() => _action();
    }
}
