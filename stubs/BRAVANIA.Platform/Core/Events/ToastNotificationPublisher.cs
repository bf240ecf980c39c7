// Stand-in for the platform's toast publisher: publishes a toast event on the bus; not part of the plug-in.
using BRAVANIA.Core.Models;
using Prism.Events;

namespace BRAVANIA.Core.Events;

public sealed class ToastNotificationEvent(string message, ToastLevel level) : BRAVANIAEventBase
{
    public string Message { get; } = message;

    public ToastLevel Level { get; } = level;
}

public static class ToastNotificationPublisher
{
    public static void PublishToast(IEventAggregator eventAggregator, string message, ToastLevel level = ToastLevel.Info)
        => eventAggregator.GetEvent<PubSubEvent<ToastNotificationEvent>>().Publish(new ToastNotificationEvent(message, level));
}
