/*
 * Contract for one HSMS connection's socket resources, connection state and background tasks. An
 * active side binds a connected client and its stream. A passive side binds a listener first and
 * later an accepted client. Select and linktest replies are awaited through completion sources
 * that can be replaced. Sync exposes a semaphore shared by callers.
 */
using System.Net.Sockets;
using BRAVANIA.SecsGem.Hsms;
using BRAVANIA.SecsGem.Secs2;

namespace Plugin.Automation.SecsGem.Transport;

/// <summary>Owns the HSMS connection resources and session lifecycle.</summary>
internal interface IHsmsConnectionManager : IAsyncDisposable
{
    HsmsConnectionState State { get; }
    bool IsConnected { get; }
    NetworkStream? Stream { get; }
    TcpClient? Client { get; }
    TcpListener? Listener { get; }
    CancellationTokenSource? SessionCts { get; }
    string LocalEndpoint { get; }
    string LocalAddressHint { get; }
    string RemoteEndpoint { get; }

    void SetState(HsmsConnectionState state);
    TaskCompletionSource<SecsHeader> SelectResponseSource { get; set; }
    TaskCompletionSource<SecsHeader> PassiveSelectedSource { get; set; }
    TaskCompletionSource<SecsHeader> LinktestResponseSource { get; set; }
    Task? ReceiveTask { get; set; }
    Task? AcceptTask { get; set; }
    Task? MaintenanceTask { get; set; }

    SemaphoreSlim Sync { get; }

    void BindActiveClient(TcpClient client, NetworkStream stream);
    void BindPassiveListener(TcpListener listener);
    void BindAcceptedClient(TcpClient client, NetworkStream stream);
    void BeginSession(CancellationTokenSource sessionCts);
    void DisposeCurrentClient();
    void ClearSocketResourcesAfterDisconnect();
}
