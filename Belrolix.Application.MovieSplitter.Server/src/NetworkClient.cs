/*
 * Represents one connected TCP client and sends it images, either queued to the server's workers
 * through SendImage or inline through SendImageDirect. sendingFrameCount is raised when a send
 * starts and set back to 0 after a successful send, so IsFullSendDataQueue reports a frame in
 * flight; after an IOException the count stays nonzero. Closed or failed connections are reported
 * to the server through ClosedClient. The address bytes captured at construction drive the
 * ordering in CompareTo.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Drawing;
using System.Threading;

namespace Belrolix.Application.MovieSplitter.Server
{
    /// <summary>
    /// Ordering compares the remote IP address bytes in ascending order, and for addresses of
    /// different lengths the shorter one sorts first.
    /// </summary>
    internal sealed class NetworkClient : IDisposable, IComparable<NetworkClient>
    {
        public readonly TcpClient Client;

        public readonly MovieServer Server;

        private readonly ParameterizedThreadStart innerSendImageCallback;
        
        private readonly byte[] ipAddressByte;

        private SendImageData sendImageData;

        public NetworkClient(TcpClient client,MovieServer server)
        {
            this.Client = client;
            IPEndPoint endpoint = (IPEndPoint)this.Client.Client.RemoteEndPoint;
            this.ipAddressByte = endpoint.Address.GetAddressBytes();
            this.Server = server;

            this.sendImageData = new SendImageData();
            // The delegate is created once and reused for every queued send.
            this.innerSendImageCallback = new ParameterizedThreadStart(this.innerSendImage);
        }

        public bool Connected
        {
            get
            {
                return this.Client.Connected;
            }
        }

        private volatile int sendingFrameCount;

        public Stream GetStream()
        {
            return this.Client.GetStream();
        }

        public bool IsFullSendDataQueue()
        {
            return (this.sendingFrameCount != 0);
        }

        public void SendImage(Bitmap bitmap)
        {
            Interlocked.Increment(ref this.sendingFrameCount);

            // The bitmap goes with innerSendImageCallback to the server's queue, and
            // innerSendImage hands it back through ReleseBitmap on each of its paths.
            this.Server.EnqueueSendImage(this.innerSendImageCallback, bitmap);
        }

        public void SendImageDirect(Image bitmap)
        {
            Interlocked.Increment(ref this.sendingFrameCount);

            this.sendImageData.SetImage(bitmap);
            if (!this.Connected)
            {
                this.Server.ClosedClient();
            }

            try
            {
                this.sendImageData.Send(this.GetStream());
            }
            catch (IOException)
            {
                this.Client.Close();
                this.Server.ClosedClient();
                return;
            }

            // Reached only after a successful send. The count is reset to 0 instead of
            // decremented, so several pending starts all clear at once.
            this.sendingFrameCount = 0;
        }

        private void innerSendImage(object obj)
        {
            Bitmap bitmap = (Bitmap)obj;

            // Connected is checked before and after SetImage. If either check fails, the bitmap is
            // released and the server is told the client closed.
            if (this.Connected)
            {
                this.sendImageData.SetImage(bitmap);

                if (this.Connected)
                {
                    try
                    {
                        this.sendImageData.Send(this.GetStream());
                    }
                    catch (IOException)
                    {
                        this.Client.Close();
                        this.Server.ClosedClient();
                        return;
                    }
                    finally
                    {
                        // Runs on both success and IOException, so this branch returns the bitmap
                        // to the server once.
                        this.Server.ReleseBitmap(bitmap);
                    }

                    this.sendingFrameCount = 0;
                    return;
                }
            }

            this.Server.ReleseBitmap(bitmap);
            this.Server.ClosedClient();
        }

        public void Dispose()
        {
            if (this.Client != null)
            {
                // GetStream throws once the connection has closed or dropped.
                if (this.Client.Connected)
                    this.Client.GetStream().Close();
                this.Client.Close();
            }
        }

        public int CompareTo(NetworkClient other)
        {
            // IPアドレスのバイト数が同じ場合です。
            if (other.ipAddressByte.Length == this.ipAddressByte.Length)
            {
                for (int i = 0; i < this.ipAddressByte.Length; i++)
                {
                    // A positive result when this byte is larger sorts this after other.
                    int difference = this.ipAddressByte[i] - other.ipAddressByte[i];
                    if (difference != 0)
                    {
                        return difference;  // 値が違うところを見つけた場合
                    }
                }
                return 0; // 全部値が一緒だった場合
            }
            else if (other.ipAddressByte.Length > this.ipAddressByte.Length)
            {
                return -1;
            }
            else
            {
                return 1;
            }
        }
    }
}
