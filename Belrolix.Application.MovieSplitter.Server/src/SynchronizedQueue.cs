/*
 * A queue guarded by a lock on its inner Queue. Enqueue adds an item and signals, WaitDeqeue
 * blocks on Monitor.Wait until an item exists, and DequeueNoSync takes an item without locking,
 * for use when no other thread touches the queue.
 */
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
            lock (this._queue)
            {
                _queue.Enqueue(value);

                // Every item wakes one waiter, so no item is left queued while a consumer waits.
                Monitor.Pulse(_queue);
            }
        }

        public T WaitDeqeue()
        {
            lock (this._queue)
            {
                // Monitor.Wait releases the lock while blocked, and Count is checked again after
                // waking. Thread.Interrupt ends the wait with ThreadInterruptedException.
                while (Count == 0)
                {
                    Monitor.Wait(this._queue);
                    if (Count != 0)
                    {
                        break;
                    }
                }

                return _queue.Dequeue();
            }
        }

        public T DequeueNoSync()
        {
            return _queue.Dequeue();
        }

        public void Clear()
        {
            lock (this._queue)
            {
                _queue.Clear();
            }
        }

        public int Count
        {
            get { return this._queue.Count; }
        }
    }
}
