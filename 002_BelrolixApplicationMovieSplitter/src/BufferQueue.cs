using System.Collections.Generic;
using System.Threading;

namespace Belrolix.Application.MovieSplitter.Server
{
    internal class BufferQueue<T> where T : new()
    {
        public BufferQueue()
        {
            this.bufferAllCount = 0;
            this.bufferQueue = new Queue<T>();
        }

        public T GetBuffer()
        {
            Monitor.Enter(this.bufferQueue);

            try
            {
                // An item handed back through ReleaseBuffer is reused before a new one is built.
                if (this.bufferQueue.Count != 0)
                {
                    return this.bufferQueue.Dequeue();
                }

                // Counts only the items created here; items in use are not tracked.
                this.bufferAllCount++;
            }
            finally
            {
                Monitor.Exit(this.bufferQueue);
            }

            // The new T() runs outside the lock so that construction does not block other callers.
            return new T();
        }

        public void ReleaseBuffer(T value)
        {
            Monitor.Enter(this.bufferQueue);

            try
            {
                this.bufferQueue.Enqueue(value);
            }
            finally
            {
                Monitor.Exit(this.bufferQueue);
            }
        }

        private Queue<T> bufferQueue;

        private int bufferAllCount;
    }
}
