// Stand-in for the platform's automation service and connector interfaces; not part of the plug-in.
namespace BRAVANIA.Core.Abstractions;

public interface IAutomationService
{
    void Register(IAutomationConnector connector);
}

public interface IAutomationConnector
{
    string ConnectorId { get; }

    string DisplayName { get; }

    bool IsConnected { get; }

    Task ConnectAsync(CancellationToken ct = default);

    Task DisconnectAsync(CancellationToken ct = default);
}
