// DirectShow の代用品 (スタブ) です。フィルタとピンを managed のコードで実装し、デコードは System.Drawing に任せます。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    /// <summary>
    /// new で COM オブジェクトとして作られるクラスの基底です。Marshal.ReleaseComObject を受け付けます。
    /// 派生クラスは静的コンストラクタで <see cref="ComObjectFactory.CreateUnknown"/> を登録します。
    /// </summary>
    [ComImport]
    [Guid("da05e0f2-5c5e-4573-8a57-f0e05cbcd0ab")]
    public class DsComObject
    {
    }

    internal static class ComObjectFactory
    {
        /// <summary>
        /// COM オブジェクトの IUnknown として、小さな managed オブジェクトのものを返します。
        /// </summary>
        internal static IntPtr CreateUnknown(IntPtr aggregator)
        {
            // Unlike DirectShowLib, where new creates the system's COM object, the static
            // constructors register this callback so the runtime wraps a plain managed object's
            // IUnknown and no COM server is created.
            return Marshal.GetIUnknownForObject(new object());
        }
    }

    /// <summary>
    /// フィルタの共通部分です。ピンを持ち、上流から受け取ったフレームを下流へ渡します。
    /// </summary>
    public abstract class Filter : DsComObject, IBaseFilter
    {
        private readonly List<IPin> pins = new List<IPin>();

        internal void AddPin(PinDirection direction)
        {
            pins.Add(new Pin(this, direction));
        }

        internal IPin FindPin(PinDirection direction, int index)
        {
            foreach (IPin pin in pins)
            {
                if (((Pin)pin).Direction == direction && index-- == 0)
                {
                    return pin;
                }
            }
            return null;
        }

        /// <summary>
        /// フレームの大きさです。入力ピンの接続先に問い合わせます。
        /// </summary>
        internal virtual Size GetFrameSize()
        {
            IPin upstream;
            FindPin(PinDirection.Input, 0).ConnectedTo(out upstream);
            return ((Pin)upstream).Owner.GetFrameSize();
        }

        /// <summary>
        /// 上流からフレームを受け取ります。
        /// </summary>
        internal virtual void Receive(double time, IntPtr buffer, int length)
        {
            Send(time, buffer, length);
        }

        /// <summary>
        /// 出力ピンの接続先へフレームを渡します。
        /// </summary>
        internal void Send(double time, IntPtr buffer, int length)
        {
            IPin output = FindPin(PinDirection.Output, 0);
            IPin peer;
            if (output != null && output.ConnectedTo(out peer) == DsError.S_OK)
            {
                ((Pin)peer).Owner.Receive(time, buffer, length);
            }
        }
    }

    /// <summary>
    /// フィルタのピンです。接続先のピンを覚えます。
    /// </summary>
    internal sealed class Pin : DsComObject, IPin
    {
        static Pin()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(ComObjectFactory.CreateUnknown);
        }

        private readonly Filter owner;
        private readonly PinDirection direction;
        private IPin peer;

        internal Pin(Filter owner, PinDirection direction)
        {
            this.owner = owner;
            this.direction = direction;
        }

        internal Filter Owner
        {
            get { return owner; }
        }

        internal PinDirection Direction
        {
            get { return direction; }
        }

        internal void SetPeer(IPin pin)
        {
            peer = pin;
        }

        public int ConnectedTo(out IPin ppPin)
        {
            ppPin = peer;
            return peer != null ? DsError.S_OK : DsError.VFW_E_NOT_CONNECTED;
        }

        public int Disconnect()
        {
            if (peer == null)
            {
                return DsError.S_FALSE;
            }
            ((Pin)peer).SetPeer(null);
            peer = null;
            return DsError.S_OK;
        }
    }

    /// <summary>
    /// ファイルを System.Drawing で読み、フレームを 24 ビットのボトムアップ DIB として出力するソースとデコーダです。
    /// アニメーション GIF はそのフレームと遅延時間で、その他の画像は 1 フレームで再生します。
    /// </summary>
    internal sealed class FileSource : Filter
    {
        static FileSource()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(ComObjectFactory.CreateUnknown);
        }

        /// <summary>GIF のフレーム遅延時間 (1/100 秒) のプロパティ</summary>
        private const int PropertyTagFrameDelay = 0x5100;

        /// <summary>遅延時間を持たないフレームの長さで、同じフレームを繰り返し渡す間隔です (1/100 秒)</summary>
        internal const int DefaultDelay = 10;

        private readonly Bitmap image;
        private readonly bool animated;
        /// <summary>各フレームの開始時刻 (秒)。最後の要素は全体の長さです。</summary>
        private readonly double[] startTimes;
        private readonly int stride;
        private readonly byte[] dib;

        internal FileSource(string fileName)
        {
            image = new Bitmap(fileName);
            animated = Array.IndexOf(image.FrameDimensionsList, FrameDimension.Time.Guid) >= 0;
            int count = animated ? image.GetFrameCount(FrameDimension.Time) : 1;
            startTimes = new double[count + 1];
            for (int i = 0; i < count; i++)
            {
                startTimes[i + 1] = startTimes[i] + GetDelay(i) / 100.0;
            }
            stride = (image.Width * 3 + 3) & ~3;
            dib = new byte[stride * image.Height];
            AddPin(PinDirection.Output);
        }

        private int GetDelay(int index)
        {
            if (!animated)
            {
                return DefaultDelay;
            }
            image.SelectActiveFrame(FrameDimension.Time, index);
            // Windows の GDI+ は全フレーム分を、Mono は選んだフレームの分だけを返します。
            byte[] value = image.GetPropertyItem(PropertyTagFrameDelay).Value;
            int delay = BitConverter.ToInt32(value, value.Length >= (index + 1) * 4 ? index * 4 : 0);
            return delay > 0 ? delay : DefaultDelay;
        }

        internal int FrameCount
        {
            get { return startTimes.Length - 1; }
        }

        internal double GetStartTime(int index)
        {
            return startTimes[index];
        }

        internal override Size GetFrameSize()
        {
            return image.Size;
        }

        /// <summary>
        /// index 番目のフレームをデコードし、time 秒のサンプルとして下流へ渡します。
        /// </summary>
        internal void Deliver(int index, double time)
        {
            if (animated)
            {
                image.SelectActiveFrame(FrameDimension.Time, index);
            }
            int width = image.Width;
            int height = image.Height;
            BitmapData data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, dib, (height - 1 - y) * stride, width * 3);
                }
            }
            finally
            {
                image.UnlockBits(data);
            }
            GCHandle handle = GCHandle.Alloc(dib, GCHandleType.Pinned);
            try
            {
                Send(time, handle.AddrOfPinnedObject(), dib.Length);
            }
            finally
            {
                handle.Free();
            }
        }
    }

    /// <summary>
    /// サンプルグラバです。通過するフレームをコールバックに渡します。
    /// </summary>
    public class SampleGrabber : Filter, ISampleGrabber
    {
        static SampleGrabber()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(ComObjectFactory.CreateUnknown);
        }

        private ISampleGrabberCB callback;
        private int whichMethodToCallback;

        public SampleGrabber()
        {
            AddPin(PinDirection.Input);
            AddPin(PinDirection.Output);
        }

        public int SetMediaType(AMMediaType pmt)
        {
            // Ignores the requested type, unlike the DirectShow Sample Grabber, which refuses
            // connections that do not match it; frames here are always 24-bit RGB.
            return DsError.S_OK;
        }

        public int GetConnectedMediaType(AMMediaType pmt)
        {
            IPin upstream;
            if (FindPin(PinDirection.Input, 0).ConnectedTo(out upstream) != DsError.S_OK)
            {
                return DsError.VFW_E_NOT_CONNECTED;
            }
            Size size = GetFrameSize();
            VideoInfoHeader header = new VideoInfoHeader();
            header.BmiHeader.Width = size.Width;
            header.BmiHeader.Height = size.Height;
            header.BmiHeader.BitCount = 24;
            pmt.majorType = MediaType.Video;
            pmt.subType = MediaSubType.RGB24;
            pmt.formatType = FormatType.VideoInfo;
            pmt.formatPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(header));
            Marshal.StructureToPtr(header, pmt.formatPtr, false);
            return DsError.S_OK;
        }

        public int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback)
        {
            callback = pCallback;
            whichMethodToCallback = WhichMethodToCallback;
            return DsError.S_OK;
        }

        internal override void Receive(double time, IntPtr buffer, int length)
        {
            // 1 は BufferCB を選びます。SampleCB に渡すサンプルは作りません。
            if (callback != null && whichMethodToCallback == 1)
            {
                callback.BufferCB(time, buffer, length);
            }
            Send(time, buffer, length);
        }
    }

    /// <summary>
    /// ビデオレンダラの代用品です。受け取ったフレームは描画しません。
    /// </summary>
    public class VideoRendererDefault : Filter
    {
        static VideoRendererDefault()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(ComObjectFactory.CreateUnknown);
        }

        public VideoRendererDefault()
        {
            AddPin(PinDirection.Input);
        }
    }

    /// <summary>
    /// 何も表示しないレンダラです。
    /// </summary>
    public class NullRenderer : Filter
    {
        static NullRenderer()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(ComObjectFactory.CreateUnknown);
        }

        public NullRenderer()
        {
            AddPin(PinDirection.Input);
        }
    }
}
