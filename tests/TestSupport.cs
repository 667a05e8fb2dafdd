/*
 * Holds the helpers the tests share. Ui waits while pumping this thread's window messages.
 * ServerWindow opens the server form with a fresh or kept settings file and tracks the clients it
 * connected. TileClient is a socket that reads the length-prefixed tiles the server sends, polling
 * DataAvailable inside Ui.Pump so that waiting for a tile keeps the server's form on this thread
 * responding.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Belrolix.Application.MovieSplitter.Server;
using Xunit;

// サーバーのポートは一つなので、テストは順に実行する
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belrolix.Application.MovieSplitter.Tests
{
    static class Ui
    {
        public static string Data(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        /// <summary>このスレッドのメッセージを処理しながら、条件が成り立つまで待ちます。</summary>
        public static bool Pump(Func<bool> until, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is tested before the timeout, so one that is already true returns true
            // at once, even with a zero timeout.
            while (!until())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                // DoEvents runs this thread's pending messages, which is where the forms' handlers
                // and Invoke calls from other threads get served.
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(5);
            }
            return true;
        }

        public static void Wait(int milliseconds)
        {
            // The condition is never true, so this always takes the full time and returns false,
            // yet it keeps pumping messages, unlike Thread.Sleep.
            Pump(() => false, milliseconds);
        }

        public static bool IsNear(Color c, Color expected, int tolerance = 60)
        {
            // Sum of the channel differences; for example (230, 20, 10) against red gives 25 + 20
            // + 10 = 55, within the default 60.
            return Math.Abs(c.R - expected.R) + Math.Abs(c.G - expected.G) + Math.Abs(c.B - expected.B) <= tolerance;
        }
    }

    /// <summary>
    /// サーバーのウィンドウと、接続したクライアントです。閉じるときはウィンドウを先に閉じます。
    /// </summary>
    sealed class ServerWindow : IDisposable
    {
        public static readonly string SettingsFile = Path.Combine(System.Windows.Forms.Application.StartupPath, "ms-server.ini");

        public readonly Form1 Form;
        public readonly List<TileClient> Clients = new List<TileClient>();

        /// <summary>keepSettings でなければ設定ファイルを消してから開きます。</summary>
        public ServerWindow(bool keepSettings = false)
        {
            if (!keepSettings)
                File.Delete(SettingsFile);
            Form = new Form1();
            Form.Show();
            Assert.True(Ui.Pump(() => Form.clientPositionChangeControl.Controls.Count > 0));
        }

        public string Log
        {
            get { return Form.textBoxLog.Text; }
        }

        /// <summary>クライアントを一つ接続し、サーバーのボタンに現れるまで待ちます。</summary>
        public TileClient Connect(string localAddress = "127.0.0.1")
        {
            Clients.Add(new TileClient(localAddress));
            // Waits until the buttons match every client connected through this window, so a
            // client connected some other way would throw the count off.
            Assert.True(Ui.Pump(() => Form.clientPositionChangeControl.Controls.OfType<Button>().Count() == Clients.Count));
            return Clients[Clients.Count - 1];
        }

        public void SelectFormat(ImageFormat format)
        {
            Form.comboBoxImageFormat.SelectedItem = format;
        }

        public void Play(params string[] files)
        {
            Form.videoFileListControl.AppendFile(files);
            Form.buttonPlay.PerformClick();
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
            foreach (TileClient client in Clients)
                client.Dispose();
        }
    }

    /// <summary>
    /// サーバーに 127.0.0.1 で接続して、タイルを受け取るクライアントです。
    /// </summary>
    sealed class TileClient : IDisposable
    {
        readonly TcpClient tcp;
        readonly NetworkStream stream;

        public TileClient(string localAddress = "127.0.0.1")
        {
            // Port 0 picks any free local port; binding the address lets a test choose the
            // 127.x.x.x address the server sees.
            tcp = new TcpClient(new IPEndPoint(IPAddress.Parse(localAddress), 0));
            tcp.Connect(IPAddress.Loopback, MainData.PortNumber);
            stream = tcp.GetStream();
        }

        public byte[] ReadBytes(int count, int milliseconds = 5000)
        {
            byte[] buffer = new byte[count];
            int received = 0;
            bool done = Ui.Pump(() =>
            {
                // Reads only what has already arrived, so Read never blocks and the pump keeps
                // serving the form; partial reads add up in received.
                while (received < count && stream.DataAvailable)
                    received += stream.Read(buffer, received, count - received);
                return received == count;
            }, milliseconds);
            Assert.True(done, "タイルが届かない");
            return buffer;
        }

        /// <summary>長さ 4 バイトとイメージを一つ読みます。</summary>
        public byte[] ReadTile()
        {
            return ReadBytes(BitConverter.ToInt32(ReadBytes(4), 0));
        }

        /// <summary>条件に合うタイルが届くまで読みます。</summary>
        public Bitmap WaitTile(Func<Bitmap, bool> until, int count = 200)
        {
            for (int i = 0; i < count; i++)
            {
                Bitmap tile = new Bitmap(new MemoryStream(ReadTile()));
                if (until(tile))
                    return tile;
                tile.Dispose();
            }
            throw new Xunit.Sdk.XunitException("条件に合うタイルが届かない");
        }

        /// <summary>左上の 1/4 の中心がその色のタイルが届くまで読みます。</summary>
        public void WaitColor(Color color)
        {
            // (Width / 4, Height / 4) is the centre of the top-left quarter, which is (8, 8) in a
            // 32 by 32 tile.
            WaitTile(t => Ui.IsNear(t.GetPixel(t.Width / 4, t.Height / 4), color)).Dispose();
        }

        /// <summary>受信済みのデータがあるかどうか。</summary>
        public bool HasData
        {
            get { return stream.DataAvailable; }
        }

        public int Read(byte[] buffer)
        {
            // Unlike ReadBytes, this may block when nothing has arrived; it returns 0 once the
            // server has closed the connection.
            return stream.Read(buffer, 0, buffer.Length);
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}
