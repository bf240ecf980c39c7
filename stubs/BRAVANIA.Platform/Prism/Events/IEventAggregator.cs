// Stand-in for Prism's event aggregator interface; not part of the plug-in.
namespace Prism.Events;

public interface IEventAggregator
{
    TEvent GetEvent<TEvent>() where TEvent : class, new();
}
