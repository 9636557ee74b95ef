/*
 * Uploads saved project files on one background thread and remembers which versions were uploaded,
 * so each version is sent once. A version is the file name plus its last write time in UTC ticks,
 * so saving again makes a new version. UploadTask.Start must run before Enqueue, or paths are
 * dropped, and UploadedFileNamesList.Load should run before uploads so earlier ones are known. The
 * set is locked because the upload thread and other callers share it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using PullingCollect;
using Zennorio.Log;
using Zennorio.WebServices;

namespace PullingView.ProjectUpload
{
    /// <summary>
    /// The versions of the projects already uploaded, as "file name|last write time (UTC ticks)".
    /// </summary>
    internal static class UploadedFileNamesList
    {
        private static readonly string FilePath = Path.Combine(AppSettings.SettingsDirPath, "uploaded_files.txt");
        private static readonly HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static void Load()
        {
            lock (names)
            {
                names.Clear();
                if (File.Exists(FilePath)) { names.UnionWith(File.ReadAllLines(FilePath)); }
            }
        }

        internal static bool Contains(string name)
        {
            lock (names) { return names.Contains(name); }
        }

        internal static void Add(string name)
        {
            lock (names)
            {
                // Only a name new to the set is appended to the file, so this process writes no
                // duplicate line.
                if (!names.Add(name)) { return; }
                Directory.CreateDirectory(AppSettings.SettingsDirPath);
                File.AppendAllLines(FilePath, new[] { name });
            }
        }
    }

    /// <summary>
    /// Uploads the saved projects, one after the other, in the background.
    /// </summary>
    internal static class UploadTask
    {
        private static BlockingCollection<string> queue;
        private static Thread thread;

        internal static void Start()
        {
            queue = new BlockingCollection<string>();
            // The thread holds on to this queue, so a later Start that replaces queue does not
            // change what the running thread consumes.
            var startedQueue = queue;
            thread = new Thread(() => Work(startedQueue)) { IsBackground = true, Name = nameof(UploadTask) };
            thread.Start();
        }

        internal static void Enqueue(string projectFilePath) => queue?.TryAdd(projectFilePath);

        /// <summary>
        /// Takes no more projects; those already queued are still uploaded while the program runs.
        /// </summary>
        internal static void Abort() => queue?.CompleteAdding();

        private static void Work(BlockingCollection<string> startedQueue)
        {
            foreach (var path in startedQueue.GetConsumingEnumerable())
            {
                try
                {
                    var name = $"{Path.GetFileName(path)}|{File.GetLastWriteTimeUtc(path).Ticks}";
                    if (UploadedFileNamesList.Contains(name)) { continue; }

                    byte[] content;
                    // FileShare.ReadWrite lets the file be read while other handles have it open
                    // for writing.
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        content = buffer.ToArray();
                    }
                    ZennorioWebService.UploadProject(Path.GetFileName(path), content);
                    UploadedFileNamesList.Add(name);
                }
                catch (Exception ex)
                {
                    // The name is not recorded after a failure, so the same version is tried again
                    // the next time it is queued.
                    FLog.Warn($"Failed to upload project \"{path}\"!", ex);
                }
            }
        }
    }
}
