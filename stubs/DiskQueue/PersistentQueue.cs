// Stand-in for the DiskQueue package (not served by any registry here): a small on-disk queue with
// only the members that IOMetricServiceClient calls. One process at a time holds a queue folder,
// through an exclusive lock file; a session's dequeues and enqueues take effect on Flush.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace DiskQueue
{
    public interface IPersistentQueue : IDisposable
    {
        IPersistentQueueSession OpenSession();
        int EstimatedCountOfItemsInQueue { get; }
    }

    public interface IPersistentQueueSession : IDisposable
    {
        void Enqueue(byte[] data);
        byte[] Dequeue();
        void Flush();
    }

    public class PersistentQueue : IPersistentQueue
    {
        private readonly FileStream lockFile;
        private readonly string dataPath;
        private readonly List<byte[]> items = new List<byte[]>();

        private PersistentQueue(string path, FileStream lockFile)
        {
            this.lockFile = lockFile;
            dataPath = Path.Combine(path, "data");
            if (File.Exists(dataPath))
            {
                using (var reader = new BinaryReader(File.OpenRead(dataPath)))
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                        items.Add(reader.ReadBytes(reader.ReadInt32()));
            }
        }

        /// <summary>
        /// Opens the queue in the folder, waiting up to the timeout while another holder has it.
        /// </summary>
        public static IPersistentQueue WaitFor(string path, TimeSpan timeout)
        {
            Directory.CreateDirectory(path);
            var until = DateTime.UtcNow + timeout;
            while (true)
            {
                try
                {
                    return new PersistentQueue(path, new FileStream(Path.Combine(path, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
                }
                catch (IOException) when (DateTime.UtcNow < until)
                {
                    Thread.Sleep(50);
                }
            }
        }

        public int EstimatedCountOfItemsInQueue => items.Count;

        public IPersistentQueueSession OpenSession() => new Session(this);

        public void Dispose() => lockFile.Dispose();

        private void Commit(int dequeued, List<byte[]> enqueued)
        {
            items.RemoveRange(0, dequeued);
            items.AddRange(enqueued);
            var temp = dataPath + ".tmp";
            using (var writer = new BinaryWriter(File.Create(temp)))
                foreach (var item in items)
                {
                    writer.Write(item.Length);
                    writer.Write(item);
                }
            File.Move(temp, dataPath, true);
        }

        private class Session : IPersistentQueueSession
        {
            private readonly PersistentQueue queue;
            private readonly List<byte[]> enqueued = new List<byte[]>();
            private int dequeued;

            public Session(PersistentQueue queue) => this.queue = queue;

            public void Enqueue(byte[] data) => enqueued.Add(data);

            public byte[] Dequeue() => dequeued < queue.items.Count ? queue.items[dequeued++] : null;

            public void Flush()
            {
                queue.Commit(dequeued, enqueued);
                dequeued = 0;
                enqueued.Clear();
            }

            public void Dispose()
            {
            }
        }
    }
}
