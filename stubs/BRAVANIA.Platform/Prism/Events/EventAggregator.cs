// Stand-in for Prism's event aggregator: one event instance per event type; not part of the plug-in.
using System.Collections.Concurrent;

namespace Prism.Events;

public sealed class EventAggregator : IEventAggregator
{
    private readonly ConcurrentDictionary<Type, object> _events = new();

    public TEvent GetEvent<TEvent>() where TEvent : class, new()
        => (TEvent)_events.GetOrAdd(typeof(TEvent), _ => new TEvent());
}
