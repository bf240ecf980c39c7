/*
 * Holds the socket-level state of one HSMS link: the connection state, the TCP client and stream,
 * the passive listener, the session token source, pending select and linktest completion sources,
 * and background task handles. Callers bind resources into it as a link comes up and read State or
 * IsConnected. Sync exposes a one-slot semaphore that callers can take to coordinate. The private
 * state field is written only through SetState, which also pushes each value into the shared
 * session state. Teardown runs in steps: DisposeCurrentClient releases the client and stream,
 * ClearSocketResourcesAfterDisconnect drops every remaining reference and returns to NotConnected,
 * and DisposeAsync also stops the listener, cancels the session and disposes the semaphore.
 */
namespace Plugin.Automation.SecsGem.Transport;

using System.Net;
using System.Net.Sockets;
using BRAVANIA.SecsGem.Gem.Models;
using BRAVANIA.SecsGem.Hsms;
using BRAVANIA.SecsGem.Secs2;

internal sealed class HsmsConnectionManager : IHsmsConnectionManager, IAsyncDisposable
{
    /// <summary>
    /// One-slot semaphore handed out through Sync; DisposeAsync disposes it, so it cannot be taken
    /// after disposal.
    /// </summary>
    private readonly SemaphoreSlim _sync = new(initialCount: 1, maxCount: 1);
    private readonly SecsGemSessionState _sessionState;
    /// <summary>
    /// Stored as an int so Volatile.Read and Volatile.Write can give lock-free reads of State from
    /// any thread; it starts at NotConnected, matching what the constructor pushes to the session
    /// state.
    /// </summary>
    private int _state = (int)HsmsConnectionState.NotConnected;

    public HsmsConnectionManager(SecsGemSessionState sessionState)
    {
        _sessionState = sessionState;
        _sessionState.SetHsmsState(HsmsConnectionState.NotConnected);
    }

    public HsmsConnectionState State => (HsmsConnectionState)Volatile.Read(ref _state);

    /// <summary>
    /// TcpConnected already counts as connected before selection completes; every other state reads
    /// as not connected.
    /// </summary>
    public bool IsConnected => State is HsmsConnectionState.TcpConnected or HsmsConnectionState.Selected;

    public NetworkStream? Stream { get; private set; }

    public TcpClient? Client { get; private set; }

    public TcpListener? Listener { get; private set; }

    public CancellationTokenSource? SessionCts { get; private set; }

    public TaskCompletionSource<SecsHeader>? SelectResponseSource { get; set; }

    public TaskCompletionSource<SecsHeader>? PassiveSelectedSource { get; set; }

    public TaskCompletionSource<SecsHeader>? LinktestResponseSource { get; set; }

    public Task? ReceiveTask { get; set; }

    public Task? AcceptTask { get; set; }

    public Task? MaintenanceTask { get; set; }

    public SemaphoreSlim Sync => _sync;

    public string LocalEndpoint
    {
        get
        {
            // Prefers the client socket's local endpoint, then the listener's, and returns an
            // empty string when neither exists.
            return Client?.Client.LocalEndPoint?.ToString()
                ?? Listener?.LocalEndpoint?.ToString()
                ?? string.Empty;
        }
    }

    public string LocalAddressHint
    {
        get
        {
            // Resolves the host name again on every read, keeps only non-loopback IPv4 addresses
            // and joins them with ", "; the result is empty when none are found.
            string[] addresses = Dns.GetHostAddresses(Dns.GetHostName())
                .Where(static address => address.AddressFamily == AddressFamily.InterNetwork &&
                    !IPAddress.IsLoopback(address))
                .Select(static address => address.ToString())
                .ToArray();

            return addresses.Length == 0 ? string.Empty : string.Join(", ", addresses);
        }
    }

    public string RemoteEndpoint
    {
        get
        {
            // Reading RemoteEndPoint from a closed or disposed socket can throw, so both
            // exceptions fall back to an empty string.
            try
            {
                return Client?.Client?.RemoteEndPoint?.ToString() ?? string.Empty;
            }
            catch (ObjectDisposedException)
            {
                return string.Empty;
            }
            catch (SocketException)
            {
                return string.Empty;
            }
        }
    }

    public void SetState(HsmsConnectionState state)
    {
        // The local field is written first, then the same value is mirrored into the shared
        // session state.
        Volatile.Write(ref _state, (int)state);
        _sessionState.SetHsmsState(state);
    }

    public void BindActiveClient(TcpClient client, NetworkStream stream)
    {
        // Replaces Client and Stream without disposing any previous ones.
        Client = client;
        Stream = stream;
    }

    public void BindPassiveListener(TcpListener listener)
    {
        Listener = listener;
    }

    public void BindAcceptedClient(TcpClient client, NetworkStream stream)
    {
        // Same assignment as the active path; any earlier client and stream are overwritten, not
        // disposed.
        Client = client;
        Stream = stream;
    }

    public void BeginSession(CancellationTokenSource sessionCts)
    {
        SessionCts = sessionCts;
    }

    public void DisposeCurrentClient()
    {
        // The stream is disposed before the client, and ReceiveTask is cleared with them; the
        // listener, session token and completion sources are left untouched.
        Stream?.Dispose();
        Client?.Dispose();
        Stream = null;
        Client = null;
        ReceiveTask = null;
    }

    /// <summary>
    /// Disposes the session token source, then drops the references and resets the state; the
    /// other objects are expected to be disposed already by the disconnect path.
    /// </summary>
    public void ClearSocketResourcesAfterDisconnect()
    {
        SessionCts?.Dispose();
        SessionCts = null;
        SelectResponseSource = null;
        PassiveSelectedSource = null;
        LinktestResponseSource = null;
        ReceiveTask = null;
        AcceptTask = null;
        MaintenanceTask = null;
        Stream = null;
        Client = null;
        Listener = null;
        // The state is reset last, so NotConnected is published only after every reference has
        // been cleared.
        SetState(HsmsConnectionState.NotConnected);
    }

    public async ValueTask DisposeAsync()
    {
        DisposeCurrentClient();

        try
        {
            // Stopping a listener that is already disposed throws ObjectDisposedException, which
            // is ignored so disposal can continue.
            Listener?.Stop();
        }
        catch (ObjectDisposedException)
        {
        }

        Listener = null;

        // Cancel runs before Dispose so anything watching the session token sees the cancellation;
        // the semaphore is disposed last.
        SessionCts?.Cancel();
        SessionCts?.Dispose();
        SessionCts = null;
        _sync.Dispose();
    }
}
