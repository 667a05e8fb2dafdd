// DirectShow の代用品 (スタブ) です。フィルタグラフはフィルタをつなぎ、再生用のスレッドでフレームを流します。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DirectShowLib
{
    /// <summary>
    /// フィルタグラフです。ビデオウィンドウは呼び出しを受けるだけで、何も表示しません。
    /// </summary>
    public class FilterGraph : DsComObject, IGraphBuilder, IMediaControl, IMediaPosition, IMediaEventEx, IVideoWindow
    {
        static FilterGraph()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(ComObjectFactory.CreateUnknown);
        }

        private readonly List<IBaseFilter> filters = new List<IBaseFilter>();
        private readonly object sync = new object();
        private FileSource source;
        /// <summary>再生中のスレッド。停止すると null になります。</summary>
        private Thread thread;
        /// <summary>現在位置 (秒)</summary>
        private double position;

        public int AddFilter(IBaseFilter pFilter, string pName)
        {
            filters.Add(pFilter);
            return DsError.S_OK;
        }

        public int RemoveFilter(IBaseFilter pFilter)
        {
            Filter filter = (Filter)pFilter;
            foreach (PinDirection direction in new[] { PinDirection.Input, PinDirection.Output })
            {
                IPin pin;
                for (int i = 0; (pin = filter.FindPin(direction, i)) != null; i++)
                {
                    pin.Disconnect();
                }
            }
            filters.Remove(pFilter);
            return DsError.S_OK;
        }

        /// <summary>
        /// ファイルのソースとデコーダを作り、グラフにある空いたレンダラの入力ピンへつなぎます。
        /// </summary>
        public int RenderFile(string lpcwstrFile, string lpcwstrPlayList)
        {
            FileSource decoder;
            try
            {
                decoder = new FileSource(lpcwstrFile);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is OutOfMemoryException || ex is IOException)
            {
                return DsError.VFW_E_UNSUPPORTED_STREAM;
            }
            IPin output = decoder.FindPin(PinDirection.Output, 0);
            foreach (IBaseFilter filter in filters)
            {
                IPin input = ((Filter)filter).FindPin(PinDirection.Input, 0);
                if (input != null && Connect(output, input) == DsError.S_OK)
                {
                    filters.Add(decoder);
                    source = decoder;
                    return DsError.S_OK;
                }
            }
            return DsError.E_FAIL;
        }

        public int Connect(IPin ppinOut, IPin ppinIn)
        {
            IPin peer;
            // DirectShow's Connect agrees a media type and may insert intermediate filters; this
            // stub only links the two pins, without checking their direction or type.
            if (ppinOut.ConnectedTo(out peer) == DsError.S_OK || ppinIn.ConnectedTo(out peer) == DsError.S_OK)
            {
                return DsError.VFW_E_ALREADY_CONNECTED;
            }
            ((Pin)ppinOut).SetPeer(ppinIn);
            ((Pin)ppinIn).SetPeer(ppinOut);
            return DsError.S_OK;
        }

        /// <summary>
        /// 現在位置からフレームを流すスレッドを開始します。
        /// </summary>
        public int Run()
        {
            lock (sync)
            {
                if (thread != null || source == null)
                {
                    // S_FALSE here means playback is already running or no file was rendered,
                    // whereas in DirectShow S_FALSE from Run means the change of state is not yet
                    // complete.
                    return DsError.S_FALSE;
                }
                thread = new Thread(Play);
                thread.IsBackground = true;
                thread.Start();
            }
            return DsError.S_OK;
        }

        /// <summary>
        /// 再生用のスレッドを止め、終わるまで待ちます。
        /// </summary>
        public int Stop()
        {
            Thread running;
            lock (sync)
            {
                running = thread;
                thread = null;
                Monitor.PulseAll(sync);
            }
            if (running != null && running != Thread.CurrentThread)
            {
                running.Join();
            }
            return DsError.S_OK;
        }

        private void Play()
        {
            Stopwatch clock = Stopwatch.StartNew();
            double start;
            lock (sync)
            {
                start = position;
            }
            double interval = FileSource.DefaultDelay / 100.0;
            for (int i = 0; i < source.FrameCount; i++)
            {
                // 動画のストリームと同じく、表示中のフレームを一定の間隔で繰り返し渡します。
                for (double time = source.GetStartTime(i); time < source.GetStartTime(i + 1); time += interval)
                {
                    if (Math.Min(time + interval, source.GetStartTime(i + 1)) <= start)
                    {
                        continue;
                    }
                    if (!WaitUntil(clock, time - start))
                    {
                        return;
                    }
                    source.Deliver(i, time);
                    lock (sync)
                    {
                        position = Math.Max(start, time);
                    }
                }
            }
            if (WaitUntil(clock, source.GetStartTime(source.FrameCount) - start))
            {
                lock (sync)
                {
                    position = source.GetStartTime(source.FrameCount);
                }
            }
        }

        /// <summary>
        /// 再生開始から seconds 秒経つまで待ちます。途中で停止されると false を返します。
        /// </summary>
        private bool WaitUntil(Stopwatch clock, double seconds)
        {
            lock (sync)
            {
                while (thread == Thread.CurrentThread)
                {
                    double rest = seconds - clock.Elapsed.TotalSeconds;
                    if (rest <= 0)
                    {
                        return true;
                    }
                    Monitor.Wait(sync, TimeSpan.FromSeconds(rest));
                }
                return false;
            }
        }

        public int get_StopTime(out double pllTime)
        {
            pllTime = source != null ? source.GetStartTime(source.FrameCount) : 0;
            return DsError.S_OK;
        }

        public int get_CurrentPosition(out double pllTime)
        {
            lock (sync)
            {
                pllTime = position;
            }
            return DsError.S_OK;
        }

        public int put_CurrentPosition(double llTime)
        {
            lock (sync)
            {
                // Only stores the value, which Play reads when it starts; a DirectShow graph seeks
                // at once, while here a running playback goes on unchanged until the next Run.
                position = llTime;
            }
            return DsError.S_OK;
        }

        public int put_Owner(IntPtr Owner)
        {
            // This and the three calls below ignore their arguments and return S_OK, whereas
            // DirectShow attaches, styles and moves its video window; nothing is drawn in the
            // owner.
            return DsError.S_OK;
        }

        public int put_WindowStyle(WindowStyle WindowStyle)
        {
            return DsError.S_OK;
        }

        public int put_Visible(OABool Visible)
        {
            return DsError.S_OK;
        }

        public int SetWindowPosition(int Left, int Top, int Width, int Height)
        {
            return DsError.S_OK;
        }
    }

    /// <summary>
    /// キャプチャグラフビルダの代用品です。フィルタグラフを受け取るだけです。
    /// </summary>
    public class CaptureGraphBuilder2 : DsComObject, ICaptureGraphBuilder2
    {
        static CaptureGraphBuilder2()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(ComObjectFactory.CreateUnknown);
        }

        public int SetFiltergraph(IGraphBuilder pfg)
        {
            return DsError.S_OK;
        }
    }
}
