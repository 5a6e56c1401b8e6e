using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace jalrobex.signing
{
    /// <summary>
    /// Stands in under Mono for the named semaphore Global\&lt;name&gt;: one holder at a time, across
    /// the threads of this process (an in-process gate per name) and across processes (a lock on
    /// the file &lt;name&gt;.lock in the temp folder).
    /// </summary>
    public class FileLock : IDisposable
    {
        private static readonly Dictionary<string, SemaphoreSlim> gates = new Dictionary<string, SemaphoreSlim>();

        private readonly string path;
        private readonly SemaphoreSlim gate;
        private FileStream stream;

        public FileLock(string name)
        {
            path = Path.Combine(Path.GetTempPath(), name + ".lock");
            lock (gates)
            {
                if (!gates.TryGetValue(name, out gate))
                {
                    gate = new SemaphoreSlim(1, 1);
                    gates.Add(name, gate);
                }
            }
        }

        /// <summary>
        /// Waits up to millisecondsTimeout for the lock; false when it stays taken.
        /// </summary>
        public bool WaitOne(int millisecondsTimeout)
        {
            Stopwatch waited = Stopwatch.StartNew();
            if (!gate.Wait(millisecondsTimeout))
            {
                return false;
            }
            while (true)
            {
                FileStream file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                try
                {
                    file.Lock(0, 1);
                    stream = file;
                    return true;
                }
                catch (IOException)
                {
                    // Held by another process.
                    file.Dispose();
                }
                if (waited.ElapsedMilliseconds >= millisecondsTimeout)
                {
                    gate.Release();
                    return false;
                }
                Thread.Sleep(50);
            }
        }

        public void Release()
        {
            stream.Unlock(0, 1);
            stream.Dispose();
            stream = null;
            gate.Release();
        }

        public void Dispose()
        {
            if (stream != null)
            {
                Release();
            }
        }
    }
}
