/*
 * Finds other running processes with the current process's name and can bring one's main window to
 * the foreground. It also carries string messages between processes over named XDMessaging
 * channels. Sender broadcasts on one channel, and Receiver listens on one channel and raises an
 * event with each message's text. The constants are shared channel names and message strings for
 * the two programs.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using PullingView;
using XDMessaging;
using XDMessaging.Entities.Listeners;

namespace PullingView
{
    internal static class InterProcessComm
    {
        internal const string CollectorIpcId = "fakopp_pullingcollect_8ce77d96f6db47a8ba7948a8fdf9a46a";
        internal const string ViewerIpcId = "fakopp_pullingview_6430df6874f84e2aa866a8588dfc9256";

        internal const string GetCurrentCollectorRecordingPathCommand = "?get_collector_recording_path";
        internal const string DropCollectorComPortCommand = "!drop_collector_com_port";

        [DllImport("USER32.DLL", SetLastError = true)]
        private static extern uint SetForegroundWindow(IntPtr hwnd);

        /// <summary>
        /// The match is by process name only, so any process with the same name counts, and the
        /// current process is excluded by id.
        /// </summary>
        public static Process[] GetOtherProcessInstances()
        {
            var currProcess = Process.GetCurrentProcess();
            return Process.GetProcessesByName(currProcess.ProcessName)
                .Where(p => p.Id != currProcess.Id)
                .ToArray();
        }

        public static void BringToFront(Process process)
        {
            // A null process, or one with no main window (zero handle), is ignored. The result of
            // SetForegroundWindow is not checked.
            var handle = process?.MainWindowHandle ?? IntPtr.Zero;
            if (handle == IntPtr.Zero)
            {
                return;
            }
            SetForegroundWindow(handle);
        }

        internal class Sender
        {
            private readonly XDMessagingClient client;
            private readonly IXDBroadcaster broadcaster;
            private readonly string channel;

            internal Sender(string channelName)
            {
                // The channel name is checked before any messaging client is created.
                if (string.IsNullOrWhiteSpace(channelName))
                {
                    throw new ArgumentException("Invalid channel name!");
                }

                this.client = new XDMessagingClient();

                this.broadcaster = client.Broadcasters.GetBroadcasterForMode(XDTransportMode.HighPerformanceUI);
                this.channel = channelName;
            }

            internal void Send(string message)
            {
                broadcaster.SendToChannel(this.channel, message);
            }
        }

        internal class Receiver
        {
            private readonly XDMessagingClient client;
            private readonly IXDListener listener;
            private readonly string channel;

            internal event Action<string> MessageReceived;

            internal Receiver(string channelName)
            {
                if (string.IsNullOrWhiteSpace(channelName))
                {
                    throw new ArgumentException("Invalid channel name!");
                }

                this.client = new XDMessagingClient();
                this.listener = client.Listeners.GetListenerForMode(XDTransportMode.HighPerformanceUI);
                this.channel = channelName;

                // The handler is attached before the channel is registered, so a message cannot
                // arrive on the channel before the handler is in place.
                listener.MessageReceived += Listener_MessageReceived;
                listener.RegisterChannel(channelName);
            }

            private void Listener_MessageReceived(object sender, XDMessageEventArgs e)
            {
                // Only datagrams whose channel matches exactly (ordinal, case-sensitive) are
                // passed on.
                if (!string.Equals(this.channel, e.DataGram.Channel, StringComparison.Ordinal))
                {
                    return;
                }

                // With no subscribers, the message is dropped.
                this.MessageReceived?.Invoke(e.DataGram.Message);
            }
        }
    }
}
