// Stand-in for ASP.NET Boilerplate (Abp.dll): Abp.Events.Bus, the in-process event bus, and
// Abp.Events.Bus.Entities, the entity created/updated/deleted events raised on save.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Events.Bus.Handlers;

namespace Abp.Events.Bus
{
    public interface IEventData
    {
        DateTime EventTime { get; set; }
        object EventSource { get; set; }
    }

    [Serializable]
    public abstract class EventData : IEventData
    {
        public DateTime EventTime { get; set; }
        public object EventSource { get; set; }
        protected EventData() { EventTime = Timing.Clock.Now; }
    }

    public interface IEventBus
    {
        IDisposable Register<TEventData>(Action<TEventData> action) where TEventData : IEventData;
        IDisposable Register<TEventData>(IEventHandler<TEventData> handler) where TEventData : IEventData;
        IDisposable Register(Type eventType, IEventHandler handler);
        void Unregister(Type eventType, IEventHandler handler);
        void Trigger<TEventData>(TEventData eventData) where TEventData : IEventData;
        void Trigger<TEventData>(object eventSource, TEventData eventData) where TEventData : IEventData;
        void Trigger(Type eventType, object eventSource, IEventData eventData);
        Task TriggerAsync<TEventData>(TEventData eventData) where TEventData : IEventData;
    }

    /// <summary>Calls every handler registered for the event's type or one of its base types.</summary>
    public class EventBus : IEventBus
    {
        public static EventBus Default { get; } = new EventBus();
        public Castle.Core.Logging.ILogger Logger { get; set; } = Castle.Core.Logging.NullLogger.Instance;
        private readonly Dictionary<Type, List<IEventHandler>> _handlers = new Dictionary<Type, List<IEventHandler>>();

        public IDisposable Register<TEventData>(Action<TEventData> action) where TEventData : IEventData
            => Register(typeof(TEventData), new ActionEventHandler<TEventData>(action));

        public IDisposable Register<TEventData>(IEventHandler<TEventData> handler) where TEventData : IEventData
            => Register(typeof(TEventData), handler);

        public IDisposable Register(Type eventType, IEventHandler handler)
        {
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(eventType, out var list)) _handlers[eventType] = list = new List<IEventHandler>();
                list.Add(handler);
            }
            return new DisposeAction(() => Unregister(eventType, handler));
        }

        public void Unregister(Type eventType, IEventHandler handler)
        {
            lock (_handlers)
            {
                if (_handlers.TryGetValue(eventType, out var list)) list.Remove(handler);
            }
        }

        public void Trigger<TEventData>(TEventData eventData) where TEventData : IEventData => Trigger(typeof(TEventData), null, eventData);
        public void Trigger<TEventData>(object eventSource, TEventData eventData) where TEventData : IEventData => Trigger(typeof(TEventData), eventSource, eventData);

        /// <summary>
        /// Handlers registered for an event with a base entity type are not reached in this stub:
        /// EntityCreatedEventData&lt;Derived&gt; is not assignable to
        /// EntityCreatedEventData&lt;Base&gt;, so handlers for the base type never run. ABP, unlike
        /// this stub, also triggers the event again for the base generic argument.
        /// </summary>
        public void Trigger(Type eventType, object eventSource, IEventData eventData)
        {
            eventData.EventSource = eventSource;
            List<IEventHandler> handlers;
            lock (_handlers)
            {
                handlers = _handlers.Where(h => h.Key.IsAssignableFrom(eventType)).SelectMany(h => h.Value).ToList();
            }

            var exceptions = new List<Exception>();
            foreach (var handler in handlers)
            {
                try
                {
                    var handlerInterface = typeof(IEventHandler<>).MakeGenericType(handler.GetType().GetInterfaces()
                        .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEventHandler<>) && i.GetGenericArguments()[0].IsAssignableFrom(eventType))
                        .GetGenericArguments()[0]);
                    handlerInterface.GetMethod("HandleEvent").Invoke(handler, new object[] { eventData });
                }
                catch (System.Reflection.TargetInvocationException ex)
                {
                    exceptions.Add(ex.InnerException);
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }
            }

            if (exceptions.Count == 1) throw exceptions[0];
            if (exceptions.Count > 1) throw new AggregateException("More than one error has occurred while triggering the event: " + eventType, exceptions);
        }

        /// <summary>
        /// All handlers run synchronously before this returns, and a handler's exception is thrown
        /// by the call itself. ABP's TriggerAsync, unlike this stub, is async and carries such an
        /// exception in the returned task.
        /// </summary>
        public Task TriggerAsync<TEventData>(TEventData eventData) where TEventData : IEventData
        {
            Trigger(eventData);
            return Task.FromResult(0);
        }
    }

    public class NullEventBus : IEventBus
    {
        public static NullEventBus Instance { get; } = new NullEventBus();
        public IDisposable Register<TEventData>(Action<TEventData> action) where TEventData : IEventData => NullDisposable.Instance;
        public IDisposable Register<TEventData>(IEventHandler<TEventData> handler) where TEventData : IEventData => NullDisposable.Instance;
        public IDisposable Register(Type eventType, IEventHandler handler) => NullDisposable.Instance;
        public void Unregister(Type eventType, IEventHandler handler) { }
        public void Trigger<TEventData>(TEventData eventData) where TEventData : IEventData { }
        public void Trigger<TEventData>(object eventSource, TEventData eventData) where TEventData : IEventData { }
        public void Trigger(Type eventType, object eventSource, IEventData eventData) { }
        public Task TriggerAsync<TEventData>(TEventData eventData) where TEventData : IEventData => Task.FromResult(0);
    }

    /// <summary>Puts the default bus in the container and registers every IEventHandler component on it.</summary>
    internal static class EventBusInstaller
    {
        public static void Install(IIocManager iocManager)
        {
            iocManager.IocContainer.Register(Castle.MicroKernel.Registration.Component.For<IEventBus>().Instance(EventBus.Default));
            iocManager.IocContainer.Kernel.ComponentRegistered += (key, handler) =>
            {
                var implementation = handler.ComponentModel.Implementation;
                if (!typeof(IEventHandler).IsAssignableFrom(implementation)) return;
                foreach (var @interface in implementation.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEventHandler<>)))
                {
                    var eventType = @interface.GetGenericArguments()[0];
                    EventBus.Default.Register(eventType, new IocHandler(iocManager, handler.ComponentModel.Services.First(), @interface));
                }
            };
        }

        /// <summary>Resolves the handler component for each event, so transient handlers work.</summary>
        private class IocHandler : IEventHandler<IEventData>
        {
            private readonly IIocManager _iocManager;
            private readonly Type _serviceType;
            private readonly Type _handlerInterface;
            public IocHandler(IIocManager iocManager, Type serviceType, Type handlerInterface) { _iocManager = iocManager; _serviceType = serviceType; _handlerInterface = handlerInterface; }

            public void HandleEvent(IEventData eventData)
            {
                var handler = _iocManager.Resolve(_serviceType);
                try { _handlerInterface.GetMethod("HandleEvent").Invoke(handler, new object[] { eventData }); }
                catch (System.Reflection.TargetInvocationException ex) { throw ex.InnerException; }
                finally { _iocManager.Release(handler); }
            }
        }
    }
}

namespace Abp.Events.Bus.Handlers
{
    public interface IEventHandler { }

    public interface IEventHandler<in TEventData> : IEventHandler
    {
        void HandleEvent(TEventData eventData);
    }

    internal class ActionEventHandler<TEventData> : IEventHandler<TEventData>
    {
        public Action<TEventData> Action { get; }
        public ActionEventHandler(Action<TEventData> handler) { Action = handler; }
        public void HandleEvent(TEventData eventData) => Action(eventData);
    }
}

namespace Abp.Events.Bus.Entities
{
    public enum EntityChangeType : byte { Created = 0, Updated = 1, Deleted = 2 }

    [Serializable]
    public class EntityEventData<TEntity> : EventData
    {
        public TEntity Entity { get; private set; }
        public EntityEventData(TEntity entity) { Entity = entity; }
    }

    [Serializable] public class EntityChangedEventData<TEntity> : EntityEventData<TEntity> { public EntityChangedEventData(TEntity entity) : base(entity) { } }
    [Serializable] public class EntityCreatedEventData<TEntity> : EntityChangedEventData<TEntity> { public EntityCreatedEventData(TEntity entity) : base(entity) { } }
    [Serializable] public class EntityUpdatedEventData<TEntity> : EntityChangedEventData<TEntity> { public EntityUpdatedEventData(TEntity entity) : base(entity) { } }
    [Serializable] public class EntityDeletedEventData<TEntity> : EntityChangedEventData<TEntity> { public EntityDeletedEventData(TEntity entity) : base(entity) { } }

    public class EntityChangeEntry
    {
        public object Entity { get; set; }
        public EntityChangeType ChangeType { get; set; }
        public EntityChangeEntry(object entity, EntityChangeType changeType) { Entity = entity; ChangeType = changeType; }
    }

    public class EntityChangeReport
    {
        public List<EntityChangeEntry> ChangedEntities { get; } = new List<EntityChangeEntry>();
        public List<IEventData> DomainEvents { get; } = new List<IEventData>();
        public bool IsEmpty() => ChangedEntities.Count <= 0 && DomainEvents.Count <= 0;
        public override string ToString() => $"[EntityChangeReport] ChangedEntities: {ChangedEntities.Count}, DomainEvents: {DomainEvents.Count}";
    }

    public interface IEntityChangeEventHelper
    {
        void TriggerEvents(EntityChangeReport changeReport);
        Task TriggerEventsAsync(EntityChangeReport changeReport);
    }

    public class NullEntityChangeEventHelper : IEntityChangeEventHelper
    {
        public static NullEntityChangeEventHelper Instance { get; } = new NullEntityChangeEventHelper();
        public void TriggerEvents(EntityChangeReport changeReport) { }
        public Task TriggerEventsAsync(EntityChangeReport changeReport) => Task.FromResult(0);
    }

    /// <summary>Raises EntityCreated/Updated/Deleted (and EntityChanged) events for each changed entity.</summary>
    public class EntityChangeEventHelper : IEntityChangeEventHelper, ITransientDependency
    {
        public IEventBus EventBus { get; set; } = NullEventBus.Instance;

        /// <summary>
        /// This stub raises only the Created, Updated or Deleted event, and raises it at once. It
        /// has no Creating, Updating or Deleting events. ABP also raises those, and it defers the
        /// Created, Updated and Deleted events until the current unit of work completes.
        /// </summary>
        public void TriggerEvents(EntityChangeReport changeReport)
        {
            if (changeReport == null || changeReport.IsEmpty()) return;
            foreach (var change in changeReport.ChangedEntities)
            {
                Type eventType;
                switch (change.ChangeType)
                {
                    case EntityChangeType.Created: eventType = typeof(EntityCreatedEventData<>); break;
                    case EntityChangeType.Updated: eventType = typeof(EntityUpdatedEventData<>); break;
                    default: eventType = typeof(EntityDeletedEventData<>); break;
                }
                var entityType = change.Entity.GetType();
                if (entityType.Namespace == "System.Data.Entity.DynamicProxies") entityType = entityType.BaseType;
                var genericEventType = eventType.MakeGenericType(entityType);
                EventBus.Trigger(genericEventType, change.Entity, (IEventData)Activator.CreateInstance(genericEventType, change.Entity));
            }
            foreach (var domainEvent in changeReport.DomainEvents)
                EventBus.Trigger(domainEvent.GetType(), domainEvent.EventSource, domainEvent);
        }

        public Task TriggerEventsAsync(EntityChangeReport changeReport)
        {
            TriggerEvents(changeReport);
            return Task.FromResult(0);
        }
    }
}
