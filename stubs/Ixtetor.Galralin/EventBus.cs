// Stand-in for the application framework Ixtetor.Galralin, which no registry serves: the local and the
// distributed event bus, both in process. Handlers are found in the container by their handler interface,
// for the event's type and each of its base types.
using System.Reflection;
using Ixtetor.Galralin.Uow;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Galralin.EventBus
{
    public interface IEventBus
    {
        /// <summary>Publishes now, or when the current unit of work completes if onUnitOfWorkComplete is set.</summary>
        Task PublishAsync(object eventData, bool onUnitOfWorkComplete = true);
    }

    public abstract class InProcessEventBus : IEventBus
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly Type _handlerInterface;

        protected InProcessEventBus(IServiceScopeFactory scopeFactory, IUnitOfWorkManager unitOfWorkManager, Type handlerInterface)
        {
            _scopeFactory = scopeFactory;
            _unitOfWorkManager = unitOfWorkManager;
            _handlerInterface = handlerInterface;
        }

        public Task PublishAsync(object eventData, bool onUnitOfWorkComplete = true)
        {
            if (onUnitOfWorkComplete && _unitOfWorkManager.Current != null)
            {
                _unitOfWorkManager.Current.OnCompleted(() => TriggerHandlersAsync(eventData));
                return Task.CompletedTask;
            }
            return TriggerHandlersAsync(eventData);
        }

        private async Task TriggerHandlersAsync(object eventData)
        {
            using var scope = _scopeFactory.CreateScope();
            for (var eventType = eventData.GetType(); eventType != null; eventType = eventType.BaseType)
            {
                var handlerType = _handlerInterface.MakeGenericType(eventType);
                var method = handlerType.GetMethod("HandleEventAsync");
                foreach (var handler in scope.ServiceProvider.GetServices(handlerType))
                {
                    var implementation = handler.GetType().GetInterfaceMap(handlerType).TargetMethods[0];
                    using var uow = implementation.IsDefined(typeof(UnitOfWorkAttribute))
                        ? _unitOfWorkManager.Begin()
                        : null;
                    await ((Task)method.Invoke(handler, new[] { eventData })).ConfigureAwait(false);
                    if (uow != null)
                    {
                        await uow.CompleteAsync().ConfigureAwait(false);
                    }
                }
            }
        }
    }
}

namespace Ixtetor.Galralin.EventBus.Local
{
    public interface ILocalEventHandler<TEvent>
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface ILocalEventBus : IEventBus
    {
    }

    public class LocalEventBus : InProcessEventBus, ILocalEventBus
    {
        public LocalEventBus(IServiceScopeFactory scopeFactory, IUnitOfWorkManager unitOfWorkManager)
            : base(scopeFactory, unitOfWorkManager, typeof(ILocalEventHandler<>))
        {
        }
    }
}

namespace Ixtetor.Galralin.EventBus.Distributed
{
    public interface IDistributedEventHandler<TEvent>
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface IDistributedEventBus : IEventBus
    {
    }

    public class DistributedEventBus : InProcessEventBus, IDistributedEventBus
    {
        public DistributedEventBus(IServiceScopeFactory scopeFactory, IUnitOfWorkManager unitOfWorkManager)
            : base(scopeFactory, unitOfWorkManager, typeof(IDistributedEventHandler<>))
        {
        }
    }
}
