using System.Collections.Generic;
using System.Threading;

namespace Belrolix.Application.MovieSplitter.Server
{
    internal class SynchronizedQueue<T>
    {
        private Queue<T> _queue;

        public SynchronizedQueue()
        {
            this._queue = new Queue<T>();
        }

        public void Enqueue(T value)
        {
            Monitor.Enter(this._queue);

            try
            {
                _queue.Enqueue(value);

                // Every item wakes one waiter, so no item is left queued while a consumer waits.
                Monitor.Pulse(_queue);
            }
            finally
            {
                Monitor.Exit(this._queue);
            }
        }

        public T WaitDeqeue()
        {
            T result;

            Monitor.Enter(this._queue);

            try
            {
                // The loop tests Count again after waking, because another consumer may have taken
                // the item first.
                while (Count == 0)
                {
                    Monitor.Wait(this._queue);
                    if (Count != 0)
                    {
                        break;
                    }
                }

                result = _queue.Dequeue();
            }
            finally
            {
                Monitor.Exit(this._queue);
            }

            return result;
        }

        /// <summary>
        /// This takes no lock; callers must make sure no other thread touches the queue.
        /// </summary>
        public T DequeueNoSync()
        {
            return _queue.Dequeue();
        }

        public void Clear()
        {
            Monitor.Enter(this._queue);

            try
            {
                _queue.Clear();
            }
            finally
            {
                Monitor.Exit(this._queue);
            }
        }

        /// <summary>
        /// Reads are unlocked, so the value can be stale by the time it is used.
        /// </summary>
        public int Count
        {
            get { return this._queue.Count; }
        }
    }
}
