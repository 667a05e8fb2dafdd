/*
 * Drives SplitterEngine with no form, reading the connected-client count from a
 * ClientPositionChangeControl and receiving tiles over TileClient sockets. It also tests the
 * pieces tiles pass through: row copying into a tile, the work queue, the bitmap pool, stopping
 * with a broken connection, and opening a file that is no image.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Belrolix.Application.MovieSplitter.Server;
using Xunit;

namespace Belrolix.Application.MovieSplitter.Tests
{
    public class EngineTests
    {
        /// <summary>接続中のクライアント数を、プログラムと同じくボタンの並びで待ちます。</summary>
        internal static ClientPositionChangeControl WatchClients(SplitterEngine engine)
        {
            ClientPositionChangeControl positions = new ClientPositionChangeControl();
            // The handle is made up front, because a control without one cannot take Invoke or
            // BeginInvoke calls from other threads.
            positions.CreateControl();
            engine.SetClientPositionChangeControl(positions);
            return positions;
        }

        internal static void WaitClients(Control positions, int count)
        {
            // Each connected client shows as one Button, so the button count is the client count.
            Assert.True(Ui.Pump(() => positions.Controls.OfType<Button>().Count() == count), "クライアントが接続されない");
        }

        /// <summary>ジョブ 3 (エンジン): 4 色の GIF を再生すると、各クライアントに自分の位置のタイルが届く。</summary>
        [Fact]
        public void PlayedVideoSendsEachClientTheTileOfItsGridPosition()
        {
            MainData.SetImageEncoder(ImageFormat.Png);
            SplitterEngine engine = new SplitterEngine(null);
            using (TileClient first = new TileClient())
            using (TileClient second = new TileClient())
            {
                WaitClients(WatchClients(engine), 2);
                engine.OpenVideo(Ui.Data("quad.gif"));
                engine.StartVideo();

                using (Bitmap tile = first.WaitTile(t => true))
                {
                    // With two clients each tile is 32 by 32; the first client's is red and the
                    // second's lime.
                    Assert.Equal(new Size(32, 32), tile.Size);
                    Assert.True(Ui.IsNear(tile.GetPixel(16, 16), Color.Red));
                }
                second.WaitColor(Color.Lime);
                engine.Dispose();
            }
        }

        /// <summary>ジョブ 3: 下から上へ並ぶ (stride が負の) イメージにも、行を絵と同じ順にコピーする。</summary>
        [Fact]
        public void TileCopyKeepsRowOrderInBottomUpImage()
        {
            byte[] memory = new byte[8];
            // Pinned so the address handed to BitmapProc24 stays valid until Free, which comes
            // after both wrappers are disposed.
            GCHandle pin = GCHandle.Alloc(memory, GCHandleType.Pinned);
            using (Bitmap picture = new Bitmap(1, 2, PixelFormat.Format24bppRgb))
            {
                picture.SetPixel(0, 0, Color.Red);
                picture.SetPixel(0, 1, Color.Blue);
                using (BitmapProc24 source = new BitmapProc24(picture, ImageLockMode.ReadOnly))
                using (BitmapProc24 tile = new BitmapProc24(pin.AddrOfPinnedObject() + 4, 1, 2, -4))
                {
                    tile.SetToBitmapFromOther(source, 0, 0, new byte[3]);
                }
            }
            pin.Free();
            // 上の行 (赤) はメモリの後ろに、BGR の順で入る
            Assert.Equal(new byte[] { 255, 0, 0, 0, 0, 0, 255, 0 }, memory);
        }

        /// <summary>ジョブ 3: 二つのワーカーが待つところへ二つの仕事を続けて入れると、両方が受け取る。</summary>
        [Fact]
        public void EachQueuedItemWakesAWaitingWorker()
        {
            SynchronizedQueue<int> queue = new SynchronizedQueue<int>();
            // Background threads, so a worker still blocked after a failure does not keep the test
            // process alive.
            Thread[] workers = Enumerable.Range(0, 2).Select(i => new Thread(() => queue.WaitDeqeue()) { IsBackground = true }).ToArray();
            foreach (Thread worker in workers)
                worker.Start();
            // Both workers must already be blocked in WaitDeqeue before anything is queued.
            Assert.True(Ui.Pump(() => workers.All(w => w.ThreadState.HasFlag(ThreadState.WaitSleepJoin))));

            // 起こされたワーカーが取り出す前に二つ目を入れるため、キューのロックを持ったまま入れる
            object inner = typeof(SynchronizedQueue<int>).GetField("_queue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(queue);
            // Monitor locks are reentrant, so this thread's own Enqueue calls still run if they
            // lock the same object, while woken workers stay blocked until the lock is released.
            lock (inner)
            {
                queue.Enqueue(1);
                queue.Enqueue(2);
            }
            bool bothTook = workers.All(w => w.Join(2000));
            // Queued after the joins so that, when the test fails, a worker left waiting is
            // released.
            queue.Enqueue(3);
            Assert.True(bothTook, "仕事が残ったままワーカーが待ち続ける");
        }

        /// <summary>ジョブ 3: サーバーが止まった後に返されたタイルは、例外を出さずに破棄される。</summary>
        [Fact]
        public void TileReturnedAfterPoolIsDisposedIsDisposed()
        {
            BitmapBuffer pool = new BitmapBuffer();
            Bitmap tile = pool.GetBuffer(4, 4, PixelFormat.Format24bppRgb);
            pool.Dispose();
            pool.ReleaseBuffer(tile);
            // Width on a disposed Bitmap throws ArgumentException in GDI+, which shows
            // ReleaseBuffer disposed the tile rather than keeping it.
            Assert.Throws<ArgumentException>(() => tile.Width);
        }

        /// <summary>ジョブ 10: 接続が切れたクライアントがあっても、サーバーは止まり、残りのクライアントに 8 バイトの 0 を送る。</summary>
        [Fact]
        public void StopReachesEveryClientAfterOneHasDropped()
        {
            SplitterEngine engine = new SplitterEngine(null);
            ClientPositionChangeControl positions = WatchClients(engine);
            TcpClient dropped = new TcpClient();
            // A bare socket counts as a client, so the count reaches 1 before the TileClient
            // joins.
            dropped.Connect(IPAddress.Loopback, MainData.PortNumber);
            WaitClients(positions, 1);
            using (TileClient client = new TileClient())
            {
                WaitClients(positions, 2);
                // 0 秒の linger で閉じると RST が届き、サーバーからの次の書き込みが失敗する
                dropped.LingerState = new LingerOption(true, 0);
                dropped.Close();
                // Gives the reset time to reach the server before the stop is sent.
                Thread.Sleep(200);

                engine.Dispose();
                Assert.Equal(new byte[8], client.ReadBytes(8));
            }
        }

        [Fact]
        public void FileThatIsNoImageCannotBeOpened()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "no image");
            using (SplitterEngine engine = new SplitterEngine(null))
            {
                Assert.Throws<DirectShowConnectException>(() => engine.OpenVideo(path));
                Assert.False(engine.IsOpenedVideo);
            }
            File.Delete(path);
        }
    }
}
