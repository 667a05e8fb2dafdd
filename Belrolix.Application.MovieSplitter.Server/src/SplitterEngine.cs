/*
 * Starts a MovieServer, then takes frames from a video file (through Capture buffer callbacks) or
 * from a background screen-capture loop. It cuts each frame into a square grid of tiles, one per
 * connected client, and sends each tile to its client. The grid side comes from
 * MovieServer.GetDivCount on the client count, and client i gets column i % divCount and row i /
 * divCount. The isStart flag is shared by the control methods and the capture thread. Callers set
 * the view control before OpenVideo and StartVideo, or set the capture rectangle before
 * StartScreenCapture.
 */
using Belrolix.Etc.Drawing;

using System;


using System.Windows.Forms;

using System.Drawing;
using System.IO;
using System.Threading;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Net;

namespace Belrolix.Application.MovieSplitter.Server
{
    /// <summary>
    /// Receives each text line produced by Out.
    /// </summary>
    delegate void MessageDelegate(string s);
    /// <summary>
    /// Same shape as the handler attached to Capture.BufferCBEvent: a sender and a pointer to raw
    /// frame bytes.
    /// </summary>
    delegate void BufferCBHandler(object sender, IntPtr pBuffer);

    class SplitterEngine : IDisposable
    {
        MovieServer server;
        Capture cam = null;
        /// <summary>
        /// Written by Pause and Stop and read by the screen-capture thread; clearing it makes
        /// ScreenCaptureLoop leave its loop.
        /// </summary>
        volatile bool isStart = false;
        /// <summary>
        /// Font for the client index drawn on tiles; rebuilt whenever the size derived from tile
        /// width changes.
        /// </summary>
        Font numFunt = null;
        int fontHeightRate = MainData.FontHeightRate;
        MessageDelegate messageOut;

        public event EventHandler VideoEndingEvent;

        Control videoViewControl;
        public bool NeedPaintNumber;
        Rectangle screenCaptureRect;
        Thread screenCaptureThread;
        /// <summary>
        /// Scratch row buffer reused for every tile copy, resized to one row of the destination
        /// tile.
        /// </summary>
        byte[] fastConvertImageBmp24rgpByteBuffer;

        public SplitterEngine(MessageDelegate messageOut)
        {
            this.messageOut = messageOut;

            Out("サーバーを開始します。");

            // When the port cannot be opened, server stays null (IsServerStarted reports this) and
            // the address listing is skipped.
            try
            {
                server = new MovieServer();
                server.portNumber = MainData.PortNumber;
                Out("ポート番号：" + server.portNumber);
                server.Start();
            }
            catch (System.Net.Sockets.SocketException)
            {
                server = null;
                Out("ERRER:サーバーを開始できませんでした。");
                Out("ERRER:多重起動の可能性があります。");
                return;
            }

            Out("サーバーを開始しました。");
            // Prints every address resolved for the local host name.
            IPAddress[] adrList = Dns.GetHostAddresses(Dns.GetHostName());
            if (adrList.Length != 0)
            {
                Out("このサーバーのIPアドレスは次の通りです。");
                for (int i = 0; i < adrList.Length; i++)
                {
                    Out("IPアドレス:" + adrList[i]);
                }
            }
        }

        public void SetClientPositionChangeControl(ClientPositionChangeControl control)
        {
            server.SetClientPositionChangeControl(control);
        }

        public void SetVideoViewControl(Control control)
        {
            this.videoViewControl = control;
        }

        public void SortClient()
        {
            server.SortClient();
        }

        public bool IsServerStarted { get { return server != null; } }

        /// <summary>
        /// Clearing isStart also ends ScreenCaptureLoop, but only Stop waits for that thread and
        /// clears its reference.
        /// </summary>
        public void Pause()
        {
            isStart = false;
            if (cam != null)
                cam.Pause();

            Thread.Sleep(1);
        }

        /// <summary>
        /// Join waits for the capture loop to finish its current frame. After Stop returns, that
        /// thread no longer sends tiles.
        /// </summary>
        public void Stop()
        {
            isStart = false;
            if (cam != null)
                cam.Stop();

            if (screenCaptureThread != null)
            {
                if (screenCaptureThread.IsAlive)
                    screenCaptureThread.Join();
                screenCaptureThread = null;
            }
            Thread.Sleep(10);
        }

        /// <summary>
        /// Releases the video source; the server keeps running.
        /// </summary>
        public void Close()
        {
            Stop();
            if (cam != null)
            {
                cam.Dispose();
                cam = null;
            }
        }

        public bool IsOpenedVideo { get { return cam != null; } }

        /// <summary>
        /// Any previous Capture is stopped and disposed first, so only one source is raising frame
        /// and ending events.
        /// </summary>
        public void OpenVideo(string filePath)
        {
            if (!File.Exists(filePath))
            {
                Out("ファイルが見つからない");
                return;
            }

            Stop();
            if (cam != null)
            {
                cam.Dispose();
                cam = null;
            }

            cam = new Capture(filePath, videoViewControl);
            cam.BufferCBEvent += cam_BudderCBEvent;
            cam.VideoEndingEvent += cam_VideoEndingEvent;

            Out("「" + Path.GetFileName(filePath) + "」動画の読み込みに成功");
            Out("動画サイズ 幅：" + cam.m_videoWidth + "pixel" + " 高さ" + cam.m_videoHeight + "pixel");
        }

        /// <summary>
        /// Re-raises the end of the video with this engine as sender.
        /// </summary>
        void cam_VideoEndingEvent(object sender, EventArgs e)
        {
            if (VideoEndingEvent != null)
                VideoEndingEvent(this, e);
        }

        /// <summary>
        /// Throws when no video is open. If playback is running and not at its end, the call does
        /// nothing. If it has ended, playback is stopped before being started again.
        /// </summary>
        public void StartVideo()
        {
            if (!IsOpenedVideo)
                throw new Exception("動画が開かれていない");

            if (isStart)
            {
                if (!cam.IsEnd())
                    return;
                Stop();
            }

            isStart = true;

            cam.Start();
        }
        /// <summary>
        /// Frames are skipped entirely while no client is connected.
        /// </summary>
        void cam_BudderCBEvent(object sender, IntPtr pBuffer)
        {
            if (server.Clients.Length == 0)
                return;

            // The view starts at the last row in memory and uses a negative stride, so row 0 of
            // the view is the buffer's last row and the frame is flipped vertically. Example:
            // height 480, stride 1920 gives an offset of 479 * 1920 = 919680 bytes.
            IntPtr upsideDownBitmap = pBuffer + (cam.m_videoHeight - 1) * cam.m_stride;
            using (BitmapProc24 bitmap = new BitmapProc24(upsideDownBitmap, cam.m_videoWidth, cam.m_videoHeight, -cam.m_stride))
            {
                this.video_fastConvertImage(bitmap);
            }
        }

        /// <summary>
        /// Tiles the flipped video frame across clients as 24-bit RGB.
        /// </summary>
        void video_fastConvertImage(BitmapProc24 bitmap)
        {
            NetworkClient[] clients = server.Clients;
            int clientCount = clients.Length;

            if (clientCount == 0)
                return;

            int divCount = MovieServer.GetDivCount(clientCount);

            // Integer division drops leftover pixels at the right and bottom edges. For example,
            // when GetDivCount gives 2, a 1280x720 frame yields 640x360 tiles.
            int w = bitmap.Width / divCount;
            int h = bitmap.Height / divCount;



            // Read once so every tile of this frame agrees on whether the number is drawn.
            bool needNum = NeedPaintNumber;

            if (needNum)
            {
                if (numFunt == null || numFunt.Height != w / fontHeightRate)
                {
                    if (numFunt != null)
                        numFunt.Dispose();

                    numFunt = new Font(SystemFonts.CaptionFont.FontFamily, w / fontHeightRate);
                }
            }

            for (int i = 0; i < clients.Length; i++)
            {
                var cl = clients[i];

                // A dropped client is reported to the server and skipped. Positions still use i,
                // so the other clients keep their cells.
                if (!cl.Connected)
                {
                    server.ClosedClient();
                    continue;
                }
                // A client whose send queue is full loses this frame only.
                if (cl.IsFullSendDataQueue())
                {
                    continue;
                }

                // With divCount 2 and w, h of 640 and 360, client 3 gets x = 640, y = 360, the
                // bottom-right cell.
                int x = (i % divCount) * w;
                int y = (i / divCount) * h;

                Bitmap partBuffer = server.GetBitmap(w, h, PixelFormat.Format24bppRgb);

                using (BitmapProc24 screenBitmap = new BitmapProc24(partBuffer, ImageLockMode.WriteOnly))
                {
                    if (fastConvertImageBmp24rgpByteBuffer == null || fastConvertImageBmp24rgpByteBuffer.Length != screenBitmap.OneLineDataLength)
                    {
                        fastConvertImageBmp24rgpByteBuffer = new byte[screenBitmap.OneLineDataLength];
                    }

                    // Copies the w by h region at (x, y) of the source into the tile, one row at a
                    // time, through the shared row buffer.
                    screenBitmap.SetToBitmapFromOther(bitmap, x, y, fastConvertImageBmp24rgpByteBuffer);
                }

                if (needNum)
                {
                    using (Graphics g = Graphics.FromImage(partBuffer))
                    {
                        // Draws the client index in the tile's top-left corner.
                        g.DrawString(i.ToString(), numFunt, Brushes.Aqua, 0, 0);
                    }
                }

                cl.SendImage(partBuffer);
            }
        }

        /// <summary>
        /// Tiles a captured screen image, keeping its pixel format. A single client receives the
        /// whole image through SendImageDirect, with no copy into a tile and no number drawn.
        /// </summary>
        void fastConvertImageBmp24rgp(Image image)
        {
            var clients = server.Clients;
            if (clients.Length == 0)
                return;

            if (clients.Length == 1)
            {
                var cli = clients[0];
                if (!cli.Connected)
                {
                    server.ClosedClient();
                    return;
                }
                if (cli.IsFullSendDataQueue())
                {
                    return;
                }
                cli.SendImageDirect(image);
                return;
            }

            int divCount = MovieServer.GetDivCount(clients.Length);

            int w = image.Width / divCount;
            int h = image.Height / divCount;

            bool needNum = NeedPaintNumber;

            if (needNum)
            {
                if (numFunt == null || numFunt.Height != w / fontHeightRate)
                {
                    if (numFunt != null)
                        numFunt.Dispose();

                    numFunt = new Font(SystemFonts.CaptionFont.FontFamily, w / fontHeightRate);
                }
            }

            // The cast requires a Bitmap; ScreenCaptureLoop always passes one.
            using (BitmapProc24 bitmap = new BitmapProc24((Bitmap)image, ImageLockMode.ReadOnly))
            {
                for (int i = 0; i < clients.Length; i++)
                {
                    var cl = clients[i];

                    if (!cl.Connected)
                    {
                        server.ClosedClient();
                        continue;
                    }
                    if (cl.IsFullSendDataQueue())
                    {
                        continue;
                    }

                    int x = (i % divCount) * w;
                    int y = (i / divCount) * h;

                    Bitmap partBuffer = server.GetBitmap(w, h, image.PixelFormat);

                    using (BitmapProc24 screenBitmap = new BitmapProc24(partBuffer, ImageLockMode.WriteOnly))
                    {
                        if (fastConvertImageBmp24rgpByteBuffer == null || fastConvertImageBmp24rgpByteBuffer.Length != screenBitmap.OneLineDataLength)
                        {
                            fastConvertImageBmp24rgpByteBuffer = new byte[screenBitmap.OneLineDataLength];
                        }

                        screenBitmap.SetToBitmapFromOther(bitmap, x, y, fastConvertImageBmp24rgpByteBuffer);
                    }

                    if (needNum)
                    {
                        using (Graphics g = Graphics.FromImage(partBuffer))
                        {
                            g.DrawString(i.ToString(), numFunt, Brushes.Aqua, 0, 0);
                        }
                    }

                    cl.SendImage(partBuffer);
                }
            }
        }

        /// <summary>
        /// Stopping and closing first releases any video, so only the screen loop feeds clients.
        /// isStart is set before the thread starts so the loop does not exit at once.
        /// </summary>
        public void StartScreenCapture()
        {
            Stop();
            Close();

            isStart = true;
            screenCaptureThread = new Thread(ScreenCaptureLoop);
            screenCaptureThread.IsBackground = true;
            screenCaptureThread.Start();
        }

        void ScreenCaptureLoop()
        {
            Bitmap bitmap = null;
            Size lastBitmapSize = Size.Empty;
            while (isStart)
            {
                // Polls every 2 ms until a client connects.
                if (server.Clients.Length == 0)
                {
                    Thread.Sleep(2);
                    continue;
                }

                // Copied once per frame so a concurrent SetScreenCapureRect cannot change the
                // rectangle mid-frame.
                var rect = screenCaptureRect;

                // The bitmap is reused until the rectangle size changes. A zero width or height
                // makes the Bitmap constructor throw, so a non-empty rectangle must be set first.
                if (bitmap == null || lastBitmapSize != rect.Size)
                {
                    if (bitmap != null)
                        bitmap.Dispose();
                    bitmap = new Bitmap(rect.Width, rect.Height, MainData.pixcelFormat);
                    lastBitmapSize = rect.Size;
                }

                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.CopyFromScreen(rect.X, rect.Y, 0, 0, rect.Size);
                }

                fastConvertImageBmp24rgp(bitmap);

                // Yields the rest of the time slice between frames.
                Thread.Sleep(0);
            }
            // Reached only after isStart is cleared.
            if (bitmap != null)
                bitmap.Dispose();
        }

        public void SetScreenCapureRect(Rectangle rect)
        {
            screenCaptureRect = rect;
        }

        /// <summary>
        /// Messages are dropped when no delegate was given; s must not be null, since ToString is
        /// called on it.
        /// </summary>
        public void Out(object s)
        {
            if (messageOut != null)
            {
                messageOut(s.ToString());
            }
        }

        /// <summary>
        /// Stops all capture and releases the video before disposing the server.
        /// </summary>
        public void Dispose()
        {
            Stop();
            Close();
            if (server != null)
                server.Dispose();
        }
    }
}
