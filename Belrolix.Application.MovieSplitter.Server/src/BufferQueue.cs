/*
 * Pools reusable objects. GetBuffer dequeues a returned object, or creates a new T when the pool
 * is empty and counts it in bufferAllCount, while ReleaseBuffer puts an object back. Both lock the
 * same queue, so threads can share one pool.
 */
using System.Collections.Generic;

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
            lock (this.bufferQueue)
            {
                if (this.bufferQueue.Count != 0)
                {
                    return this.bufferQueue.Dequeue();
                }

                this.bufferAllCount++;
            }

            return new T();
        }

        public void ReleaseBuffer(T value)
        {
            lock (this.bufferQueue)
            {
                this.bufferQueue.Enqueue(value);
            }
        }

        private Queue<T> bufferQueue;

        private int bufferAllCount;
    }
}
