// Stand-in for the XDMessaging library (messages between the processes of one machine): not
// served, so a small replacement with the members that the programs call. A message is a file in
// a folder of the channel under the temp folder; every listener polls the folders of its channels
// and raises each file that is new to it, in the order sent (a broadcast); the sender deletes the
// messages older than a minute. In HighPerformanceUI mode the listener raises MessageReceived on
// the thread that made it (through its SynchronizationContext).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using XDMessaging.Entities.Listeners;

namespace XDMessaging
{
    public enum XDTransportMode
    {
        HighPerformanceUI,
    }

    public interface IXDBroadcaster
    {
        void SendToChannel(string channelName, string message);
    }

    public interface IXDListener
    {
        event EventHandler<XDMessageEventArgs> MessageReceived;

        void RegisterChannel(string channelName);
    }

    public class XDMessagingClient
    {
        internal static string ChannelDirPath(string channelName) => Path.Combine(Path.GetTempPath(), "XDMessaging", channelName);

        public BroadcasterFactory Broadcasters { get; } = new BroadcasterFactory();

        public ListenerFactory Listeners { get; } = new ListenerFactory();

        public class BroadcasterFactory
        {
            public IXDBroadcaster GetBroadcasterForMode(XDTransportMode mode) => new FileBroadcaster();
        }

        public class ListenerFactory
        {
            public IXDListener GetListenerForMode(XDTransportMode mode) => new FileListener(SynchronizationContext.Current);
        }

        private class FileBroadcaster : IXDBroadcaster
        {
            public void SendToChannel(string channelName, string message)
            {
                var dirPath = ChannelDirPath(channelName);
                Directory.CreateDirectory(dirPath);
                foreach (var oldPath in Directory.GetFiles(dirPath, "*.msg").Where(path => File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddMinutes(-1)))
                {
                    File.Delete(oldPath);
                }
                var name = $"{DateTime.UtcNow.Ticks:D20}_{Guid.NewGuid():N}";
                var tmpPath = Path.Combine(dirPath, name + ".tmp");
                File.WriteAllText(tmpPath, message);
                // The rename makes the message appear whole to the listener.
                File.Move(tmpPath, Path.Combine(dirPath, name + ".msg"));
            }
        }

        private class FileListener : IXDListener
        {
            private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);
            private readonly SynchronizationContext context;
            private readonly Dictionary<string, HashSet<string>> channels = new Dictionary<string, HashSet<string>>();
            private readonly Timer timer;

            public event EventHandler<XDMessageEventArgs> MessageReceived;

            public FileListener(SynchronizationContext context)
            {
                this.context = context;
                timer = new Timer(_ => Poll(), null, PollInterval, PollInterval);
            }

            public void RegisterChannel(string channelName)
            {
                var dirPath = ChannelDirPath(channelName);
                Directory.CreateDirectory(dirPath);
                lock (channels)
                {
                    // Messages left from before this listener started are not for it.
                    channels[channelName] = new HashSet<string>(Directory.GetFiles(dirPath, "*.msg"));
                }
            }

            private void Poll()
            {
                if (!Monitor.TryEnter(channels)) { return; }
                try
                {
                    foreach (var channel in channels)
                    {
                        foreach (var path in Directory.GetFiles(ChannelDirPath(channel.Key), "*.msg").OrderBy(p => p, StringComparer.Ordinal))
                        {
                            if (!channel.Value.Add(path)) { continue; }
                            var message = File.ReadAllText(path);

                            var args = new XDMessageEventArgs(new DataGram(channel.Key, message));
                            if (context != null) { context.Post(_ => MessageReceived?.Invoke(this, args), null); }
                            else { MessageReceived?.Invoke(this, args); }
                        }
                    }
                }
                catch (Exception)
                {
                    // A message deleted while it was read is gone for this listener too; polling goes on.
                }
                finally
                {
                    Monitor.Exit(channels);
                }
            }
        }
    }
}

namespace XDMessaging.Entities.Listeners
{
    public class DataGram
    {
        public DataGram(string channel, string message)
        {
            Channel = channel;
            Message = message;
        }

        public string Channel { get; }

        public string Message { get; }
    }

    public class XDMessageEventArgs : EventArgs
    {
        public XDMessageEventArgs(DataGram dataGram) { DataGram = dataGram; }

        public DataGram DataGram { get; }
    }
}
