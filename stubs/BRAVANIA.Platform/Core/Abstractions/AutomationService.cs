// Stand-in for the platform's automation service: keeps the registered connectors; not part of the plug-in.
namespace BRAVANIA.Core.Abstractions;

public sealed class AutomationService : IAutomationService
{
    private readonly List<IAutomationConnector> _connectors = [];

    public IReadOnlyList<IAutomationConnector> Connectors
    {
        get { lock (_connectors) return [.. _connectors]; }
    }

    public void Register(IAutomationConnector connector)
    {
        ArgumentNullException.ThrowIfNull(connector);
        lock (_connectors) _connectors.Add(connector);
    }
}
