// Stand-in for the maker's Bluetooth device list (SerialCommunicationLib): Bluetooth is a device
// that this machine does not have; the stand-in finds no device and sends nothing.
using Zennorio.Log;

namespace SerialCommunicationLib
{
    public static class BluetoothClassicDeviceList
    {
        public static void LoadAndSend() => FLog.Debug("No Bluetooth devices to list.");
    }
}
