// Stand-in for Prism's PubSubEvent: ordered subscribers, disposable tokens; not part of the plug-in.
namespace Prism.Events;

public class PubSubEvent<TPayload>
{
    private readonly object _sync = new();
    private readonly List<Subscription> _subscribers = [];

    /// <summary>Disposing the returned token unsubscribes the action.</summary>
    public IDisposable Subscribe(Action<TPayload> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        var subscription = new Subscription(this, action);
        lock (_sync) _subscribers.Add(subscription);
        return subscription;
    }

    /// <summary>Calls the subscribers in subscription order on the caller's thread.</summary>
    public void Publish(TPayload payload)
    {
        Subscription[] snapshot;
        lock (_sync) snapshot = [.. _subscribers];
        foreach (var subscription in snapshot)
            subscription.Action(payload);
    }

    private void Remove(Subscription subscription)
    {
        lock (_sync) _subscribers.Remove(subscription);
    }

    private sealed class Subscription(PubSubEvent<TPayload> owner, Action<TPayload> action) : IDisposable
    {
        public Action<TPayload> Action { get; } = action;

        public void Dispose() => owner.Remove(this);
    }
}
