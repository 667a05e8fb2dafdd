/*
 * Runs queued delegates on a fixed set of background threads that all take work from one
 * SynchronizedQueue. EnqueueWork wraps a delegate and its argument and adds them, and any idle
 * thread picks the item up in workerLoop. Dispose stops the threads by interrupting their wait,
 * then runs whatever remains in the queue on the calling thread.
 */
using System;
using System.Threading;

namespace Belrolix.Application.MovieSplitter.Server
{
    /// <summary>
    /// スレッドのキープとデータの受け渡しをするクラスです。。
    /// </summary>
    internal sealed class WorkerThread : IDisposable
    {
        /// <summary>
        /// デフォルトのスレッド数でスレッドを起動します。
        /// </summary>
        public WorkerThread() : this(Environment.ProcessorCount * 2, ThreadPriority.Normal)
        {
        }

        /// <summary>
        /// WorkerThreadの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="threadCount">スレッドの数</param>
        /// <param name="priority">スレッドの優先度</param>
        public WorkerThread(int threadCount, ThreadPriority priority)
        {
            this.thread = new Thread[threadCount];
            for (int i = 0; i < this.thread.Length; i++)
            {
                this.thread[i] = new Thread(this.workerLoop);
                this.thread[i].Name = "convert and send thread" + i;
                // Background threads do not keep the process alive if Dispose is never called.
                this.thread[i].IsBackground = true;
                this.thread[i].Priority = priority;
            }

            // The queue and isLoop are set before any thread starts, because workerLoop reads both
            // immediately.
            this.queue = new SynchronizedQueue<WorkerObject>();
            this.isLoop = true;

            for (int i = 0; i < this.thread.Length; i++)
            {
                this.thread[i].Start();
            }
        }

        /// <summary>
        /// スレッドのループ処理を管理する変数です。
        /// </summary>
        private bool isLoop;

        /// <summary>
        /// WorkerThread.workerLoopメソッドを実行するスレッドを保持する配列です。
        /// </summary>
        private Thread[] thread;

        /// <summary>
        /// スレッドのループ処理で仕事を受け渡しするためのキューです。
        /// </summary>
        private SynchronizedQueue<WorkerObject> queue;

        /// <summary>
        /// スレッドのループ処理です。
        /// </summary>
        private void workerLoop()
        {
            try
            {
                while (this.isLoop)
                {
                    WorkerObject obj = this.queue.WaitDeqeue();
                    // An exception from a work item, other than ThreadInterruptedException, leaves
                    // workerLoop unhandled.
                    obj.Method.Invoke(obj.State);
                }
            }
            catch (ThreadInterruptedException)
            {
                // Raised when Dispose interrupts a thread blocked in WaitDeqeue, or at that
                // thread's next blocking call if it was running an item.
                return;
            }
        }

        /// <summary>
        /// 現在の仕事が終わってから、キューの中に生成のスレッドに送る変数を入れます。
        /// </summary>
        /// <param name="method">スレッドを起動したメソッド</param>
        /// <param name="state">起動したメソッドに渡す変数</param>
        public void EnqueueWork(ParameterizedThreadStart method, object state)
        {
            WorkerObject obj = new WorkerObject(method, state);
            this.queue.Enqueue(obj);
        }

        /// <summary>
        /// 起動したスレッドをすべて破棄して、ループを停止します。
        /// </summary>
        public void Dispose()
        {
            this.isLoop = false;
            Thread.Sleep(0);

            for (int i = 0; i < this.thread.Length; i++)
            {
                if (this.thread[i].IsAlive)
                {
                    this.thread[i].Interrupt();//スレッドWaitメソッドを抜けさせる 
                    // Join waits for a running item to finish, so no worker overlaps the drain
                    // below.
                    this.thread[i].Join();
                }
            }
            this.thread = null;

            SynchronizedQueue<WorkerObject> q = this.queue;
            this.queue = null;

            // All threads have exited, so the remaining items run here in queue order without
            // locking.
            while (q.Count != 0)
            {
                WorkerObject obj = q.DequeueNoSync();
                obj.Method.Invoke(obj.State);
            }
        }

        /// <summary>
        /// ワーカー スレッドで実行するデータを保持をするクラスです。
        /// </summary>
        private class WorkerObject
        {
            /// <summary>
            /// メソッドを指定するデリゲートです。
            /// </summary>
            public readonly ParameterizedThreadStart Method;

            /// <summary>
            /// Methodに渡す変数です。
            /// </summary>
            public readonly object State;

            public WorkerObject(ParameterizedThreadStart method, object state)
            {
                this.Method = method;
                this.State = state;
            }
        }
    }
}
