/*
 * Wraps one SecsGemConnectionOptions as a bindable grid row. The constructor copies every edited
 * option into a backing field, turning each TimeSpan timer into seconds, and each property setter
 * stores the value through SetProperty. ToModel does the reverse: it starts from the options the
 * row was built from, overlays the current field values and turns seconds back into TimeSpans. The
 * row never changes the options it was given; each ToModel call returns a new object. The intended
 * order is construct, let the grid edit the properties, validate, then call ToModel.
 */
namespace Plugin.Automation.SecsGem.ViewModels;

using BRAVANIA.SecsGem.Gem.Definitions;
using BRAVANIA.SecsGem.Gem.Models;
using BRAVANIA.UI.Foundation.Mvvm;

/// <summary>
/// Editable grid row for one HSMS connection. Timers are edited in seconds; ToModel writes them
/// back as TimeSpan onto the original options, so fields the row does not edit are kept.
/// </summary>
public sealed class SecsGemConnectionRowViewModel : ObservableObject
{
    /// <summary>
    /// Only ToModel reads this again, as the base of its with expression.
    /// </summary>
    private readonly SecsGemConnectionOptions _original;
    private string _connectionId;
    private bool _enabled;
    private RfidProtocolKind _rfidProtocol;
    private bool _isActive;
    private string _host;
    private int _port;
    private int _deviceId;
    private GemControlMode _initialControlMode;
    private double _connectTimeoutSeconds;
    private double _t3Seconds;
    private double _t5Seconds;
    private double _t6Seconds;
    private double _t7Seconds;
    private double _t8Seconds;
    private bool _autoReconnect;
    private double _linktestIntervalSeconds;
    private int _maxFrameLength;
    private bool _autoEnable;
    private bool _autoAddId;

    /// <summary>
    /// A null connection throws NullReferenceException at the first member read, since nothing
    /// checks for it.
    /// </summary>
    public SecsGemConnectionRowViewModel(SecsGemConnectionOptions connection)
    {
        _original = connection;
        // ToModel does not set Purpose, so the saved purpose always comes from _original and
        // cannot differ from this value.
        Purpose = connection.Purpose;
        _connectionId = connection.ConnectionId;
        _enabled = connection.Enabled;
        _rfidProtocol = connection.RfidProtocol;
        _isActive = connection.IsActive;
        _host = connection.Host;
        _port = connection.Port;
        _deviceId = connection.DeviceId;
        _initialControlMode = connection.InitialControlMode;
        // TotalSeconds keeps fractions, so a 1500 ms timeout shows as 1.5 and ToModel turns 1.5
        // back into 1500 ms.
        _connectTimeoutSeconds = connection.ConnectTimeout.TotalSeconds;
        _t3Seconds = connection.T3.TotalSeconds;
        _t5Seconds = connection.T5.TotalSeconds;
        _t6Seconds = connection.T6.TotalSeconds;
        _t7Seconds = connection.T7.TotalSeconds;
        _t8Seconds = connection.T8.TotalSeconds;
        _autoReconnect = connection.AutoReconnect;
        // Converted the same way as the T timers, and written back through TimeSpan.FromSeconds.
        _linktestIntervalSeconds = connection.LinktestInterval.TotalSeconds;
        _maxFrameLength = connection.MaxFrameLength;
        _autoEnable = connection.AutoEnable;
        _autoAddId = connection.AutoAddId;
    }

    /// <summary>
    /// Fixed when the row is built: the EAP row comes from the stored options, RFID rows from Add.
    /// </summary>
    public SecsGemConnectionPurpose Purpose { get; }

    /// <summary>
    /// Purpose has no setter, so this value never changes after construction and needs no change
    /// notification.
    /// </summary>
    public bool IsEap => Purpose == SecsGemConnectionPurpose.Eap;

    public string ConnectionId
    {
        get => _connectionId;
        set => SetProperty(ref _connectionId, value);
    }

    public bool Enabled
    {
        get => _enabled;
        set => SetProperty(ref _enabled, value);
    }

    /// <summary>
    /// Only used by RFID rows; the EAP row keeps whatever value it was loaded with.
    /// </summary>
    public RfidProtocolKind RfidProtocol
    {
        get => _rfidProtocol;
        set => SetProperty(ref _rfidProtocol, value);
    }

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    public string Host
    {
        get => _host;
        set => SetProperty(ref _host, value);
    }

    public int Port
    {
        get => _port;
        set => SetProperty(ref _port, value);
    }

    /// <summary>
    /// Held as int so the grid can hold an out-of-range value until validation rejects it.
    /// </summary>
    public int DeviceId
    {
        get => _deviceId;
        set => SetProperty(ref _deviceId, value);
    }

    public GemControlMode InitialControlMode
    {
        get => _initialControlMode;
        set => SetProperty(ref _initialControlMode, value);
    }

    public double ConnectTimeoutSeconds
    {
        get => _connectTimeoutSeconds;
        set => SetProperty(ref _connectTimeoutSeconds, value);
    }

    public double T3Seconds
    {
        get => _t3Seconds;
        set => SetProperty(ref _t3Seconds, value);
    }

    public double T5Seconds
    {
        get => _t5Seconds;
        set => SetProperty(ref _t5Seconds, value);
    }

    public double T6Seconds
    {
        get => _t6Seconds;
        set => SetProperty(ref _t6Seconds, value);
    }

    public double T7Seconds
    {
        get => _t7Seconds;
        set => SetProperty(ref _t7Seconds, value);
    }

    public double T8Seconds
    {
        get => _t8Seconds;
        set => SetProperty(ref _t8Seconds, value);
    }

    public bool AutoReconnect
    {
        get => _autoReconnect;
        set => SetProperty(ref _autoReconnect, value);
    }

    public double LinktestIntervalSeconds
    {
        get => _linktestIntervalSeconds;
        set => SetProperty(ref _linktestIntervalSeconds, value);
    }

    public int MaxFrameLength
    {
        get => _maxFrameLength;
        set => SetProperty(ref _maxFrameLength, value);
    }

    public bool AutoEnable
    {
        get => _autoEnable;
        set => SetProperty(ref _autoEnable, value);
    }

    public bool AutoAddId
    {
        get => _autoAddId;
        set => SetProperty(ref _autoAddId, value);
    }

    /// <summary>
    /// DeviceId is cast without a range check; TryValidateConnections runs before Save calls this.
    /// </summary>
    public SecsGemConnectionOptions ToModel()
    {
        // The with expression copies _original and replaces only the listed members; anything the
        // row does not edit, Purpose included, comes through unchanged. DeviceId keeps its value
        // only within 0 to 65535, the ushort range. TimeSpan.FromSeconds throws for NaN or for
        // values beyond TimeSpan's range, so a timer cell holding such a value makes this call
        // throw rather than return.
        return _original with
        {
            ConnectionId = ConnectionId,
            Enabled = Enabled,
            RfidProtocol = RfidProtocol,
            IsActive = IsActive,
            Host = Host,
            Port = Port,
            DeviceId = (ushort)DeviceId,
            InitialControlMode = InitialControlMode,
            ConnectTimeout = TimeSpan.FromSeconds(ConnectTimeoutSeconds),
            T3 = TimeSpan.FromSeconds(T3Seconds),
            T5 = TimeSpan.FromSeconds(T5Seconds),
            T6 = TimeSpan.FromSeconds(T6Seconds),
            T7 = TimeSpan.FromSeconds(T7Seconds),
            T8 = TimeSpan.FromSeconds(T8Seconds),
            AutoReconnect = AutoReconnect,
            LinktestInterval = TimeSpan.FromSeconds(LinktestIntervalSeconds),
            MaxFrameLength = MaxFrameLength,
            AutoEnable = AutoEnable,
            AutoAddId = AutoAddId
        };
    }
}
