// Stand-in for the maker's serial port discovery (Zennorio.Utils): not served, so a small
// replacement. FindQuick lists the COM* ports of the working folder (a pty made by socat there, or
// a link to a device), since this machine names its serial ports otherwise. Bluetooth is a device
// that this machine does not have: BluetoothSerialPortInfo.FindPorts finds none.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zennorio.Utils
{
    public readonly struct SerialPortInfo : IEquatable<SerialPortInfo>
    {
        public string PortName { get; }

        public string[] HardwareIDs { get; }

        /// <summary>
        /// Null for a port that is not a Bluetooth port.
        /// </summary>
        public bool? IsBluetoothOutgoing { get; }

        public SerialPortInfo(string portName, string[] hardwareIDs = null, bool? isBluetoothOutgoing = null)
        {
            PortName = portName;
            HardwareIDs = hardwareIDs;
            IsBluetoothOutgoing = isBluetoothOutgoing;
        }

        public static SerialPortInfo[] FindQuick() =>
            Directory.GetFiles(Environment.CurrentDirectory, "COM*")
                .Select(Path.GetFileName)
                .Where(name => Regex.IsMatch(name, @"^COM\d+$", RegexOptions.IgnoreCase))
                .Select(name => new SerialPortInfo(name))
                .ToArray();

        /// <summary>
        /// Marks the ports that are also found as Bluetooth ports with their direction.
        /// </summary>
        public static SerialPortInfo[] Merge(SerialPortInfo[] ports, BluetoothSerialPortInfo[] bluetoothPorts) =>
            ports.Select(port => bluetoothPorts?.FirstOrDefault(bt => string.Equals(bt.PortName, port.PortName, StringComparison.OrdinalIgnoreCase)) is BluetoothSerialPortInfo bt
                    ? new SerialPortInfo(port.PortName, port.HardwareIDs, bt.IsOutgoing)
                    : port)
                .ToArray();

        public bool Equals(SerialPortInfo other) =>
            string.Equals(PortName, other.PortName, StringComparison.OrdinalIgnoreCase)
            && IsBluetoothOutgoing == other.IsBluetoothOutgoing
            && (HardwareIDs ?? Array.Empty<string>()).SequenceEqual(other.HardwareIDs ?? Array.Empty<string>());

        public override bool Equals(object obj) => obj is SerialPortInfo other && Equals(other);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(PortName ?? string.Empty);
    }

    public class BluetoothSerialPortInfo
    {
        public string PortName { get; set; }

        public bool IsOutgoing { get; set; }

        public static BluetoothSerialPortInfo[] FindPorts() => Array.Empty<BluetoothSerialPortInfo>();
    }

    public static class BleReader
    {
        /// <summary>
        /// The commands of the LineScale 3 force gauge. Its protocol is not known here and no such
        /// device is attached: the arrays are empty and never sent.
        /// </summary>
        public static class LineScale3
        {
            public static readonly byte[] Select10HzCommand = Array.Empty<byte>();
            public static readonly byte[] StartDataStreamCommand = Array.Empty<byte>();
        }
    }
}
