// Stand-in for the maker's device-state enum.
namespace Dravario.DAQ.Enums;

public enum TdcDeviceState
{
    Disconnected,
    Available,
    Connecting,
    Connected,
    STATE_CONNECTED = Connected,
}
