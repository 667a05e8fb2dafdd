/*
 * Plays a media file through a DirectShow filter graph with a sample grabber spliced in before the
 * renderer, and hands each decoded frame buffer to BufferCBEvent subscribers. The constructor
 * builds the graph and records the frame width, height, row stride and the stream's stop time;
 * Start runs the graph, and Pause, Stop and SeekToHead control it. Frames arrive in BufferCB on
 * the DirectShow streaming thread. When a frame's time nears the stop time, VideoEndingEvent is
 * raised once on a thread-pool thread; SeekToHead clears the flags that BufferCB uses, and Dispose
 * stops and releases the graph.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing;

using DirectShowLib;

namespace Belrolix.Application.MovieSplitter.Server
{
    /// <summary>
    /// ビデオキャプチャクラスです
    /// </summary>
    internal class Capture : ISampleGrabberCB, IDisposable
    {
        public event BufferCBHandler BufferCBEvent;

        public event EventHandler VideoEndingEvent;

        public Capture(string FileName, Control control)
        {
            this.m_renderControl = control;
            this.m_Count = 0;
            _Capture(FileName);
        }

        public void Start()
        {
            IMediaControl mediaControl = this.MediaControl;
            // Set before Run so that the first BufferCB call after this start raises its thread's
            // priority.
            this.firstCallBufferCB = true;

            int hr = mediaControl.Run();
            DsError.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// m_GraphBuilderをIMediaEventExとして返します。
        /// </summary>
        public IMediaEventEx MediaEventEx
        {
            get
            {
                return (IMediaEventEx)this.m_GraphBuilder;
            }
        }

        private IMediaControl MediaControl
        {
            get
            {
                return (IMediaControl)this.m_GraphBuilder;
            }
        }

        private IMediaPosition MediaPosition
        {
            get
            {
                return (IMediaPosition)this.m_GraphBuilder;
            }
        }

        /// <summary>
        /// ビデオキャプチャ用
        /// </summary>
        /// <param name="FileName">キャプチャ対象のファイルパス</param>
        private void _Capture(string FileName)
        {
            try
            {
                SetupGraph(FileName);
            }
            catch (Exception ex)
            {
                // The partly built graph is released before rethrowing, and any setup failure is
                // reported as an unsupported format with the original exception inside.
                Dispose();
                throw new DirectShowConnectException("対応していない形式です", ex);
            }
        }

        /// <summary>
        /// DirectShowLibのグラフを作成します
        /// </summary>
        /// <param name="FileName">キャプチャ対象のファイルパス</param>
        private void SetupGraph(string FileName)
        {
            int hr;
            ICaptureGraphBuilder2 captureGraphBuilder = null;//グラフビルダ: フィルタ間の接続や、エンド・ツー・エンドのデータ転送を管理。
            IBaseFilter sourceFilter = null;//レンダラフィルタ: コンテンツ(映像)を表示する
            ISampleGrabber sampleGrabber = null;

            IPin pinOutOfSourceFilter = null;
            IPin pinInOfTransformFilter = null;
            IPin pinOutOfTransformFilter = null;
            IPin pDummy = null;

            m_GraphBuilder = (IGraphBuilder)new FilterGraph();//キャプチャグラフ フィルタグラフ マネジャのインスタンスを作る
            captureGraphBuilder = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();//キャプチャビルダのインスタンスを作る
            captureGraphBuilder.SetFiltergraph(m_GraphBuilder);//フィルタグラフ マネジャをキャプチャ グラフ ビルダにアタッチする



            try
            {
                sampleGrabber = (ISampleGrabber)new SampleGrabber();
                // A renderer is added first so that RenderFile completes the decode chain into it.
                // Its input pin then leads to the upstream output pin, which is rewired through
                // the sample grabber below.
                sourceFilter = (DirectShowLib.IBaseFilter)new DirectShowLib.VideoRendererDefault();//コンテンツ(映像・音声)を表示するフィルタ

                // sourceFilterをm_GraphBuilderに追加する
                hr = m_GraphBuilder.AddFilter(sourceFilter, "Ds.Net Temp Video Render");
                DsError.ThrowExceptionForHR(hr);

                // フィルタグラフを使ってビデオを描画する
                hr = m_GraphBuilder.RenderFile(FileName, null);
                DsError.ThrowExceptionForHR(hr);

                //sourceFilterに挿入されているピンを繋ぎ直す
                pDummy = DsFindPin.ByDirection(sourceFilter, PinDirection.Input, 0);

                // Gets the upstream output pin that fed the temporary renderer.
                hr = pDummy.ConnectedTo(out pinOutOfSourceFilter);
                DsError.ThrowExceptionForHR(hr);

                hr = pinOutOfSourceFilter.Disconnect();//物理的な接続を切断pinOutOfSourceFilter
                DsError.ThrowExceptionForHR(hr);

                IBaseFilter grabberFilter = sampleGrabber as IBaseFilter;
                // The media type is set before the grabber is connected, because the Connect call
                // below negotiates against it.
                this.ConfigureSampleGrabber(sampleGrabber);
                pinInOfTransformFilter = DsFindPin.ByDirection(grabberFilter, PinDirection.Input, 0);
                pinOutOfTransformFilter = DsFindPin.ByDirection(grabberFilter, PinDirection.Output, 0);
                // サンプルグラバをm_GraphBuilderに追加する
                hr = m_GraphBuilder.AddFilter(grabberFilter, "Ds.NET Grabber");                
                DsError.ThrowExceptionForHR(hr);

                //キャプチャ デバイスの出力 ピンをサンプルグラバ フィルタの入力ピンに接続します。
                hr = m_GraphBuilder.Connect(pinOutOfSourceFilter, pinInOfTransformFilter);
                DsError.ThrowExceptionForHR(hr);

                // 一時的に追加したレンダラをグラフから取り除く
                hr = m_GraphBuilder.RemoveFilter(sourceFilter);
                DsError.ThrowExceptionForHR(hr);
                Marshal.ReleaseComObject(pDummy);
                // The temporary renderer is released here. sourceFilter and pDummy are reassigned
                // below, so the finally block releases only the new objects.
                Marshal.ReleaseComObject(sourceFilter);

                //DirectShowLib.NullRendererでは画面への表示を行わない設定です。
                if (m_renderControl != null)
                {
                    // 実際に表示するなら、VideoRendererDefaultを使用
                    sourceFilter = (DirectShowLib.IBaseFilter)new DirectShowLib.VideoRendererDefault();
                }
                else
                {
                    // 表示しないなら、NullRendererを使用
                    sourceFilter = (DirectShowLib.IBaseFilter)new DirectShowLib.NullRenderer();
                }
                // sourceFilterをm_GraphBuilderに追加する
                m_GraphBuilder.AddFilter(sourceFilter, "Ds.Net Video Render");
                DsError.ThrowExceptionForHR(hr);

                //今追加したsourceFilterのピンを取得します。
                pDummy = DsFindPin.ByDirection(sourceFilter, PinDirection.Input, 0);

                // サンプルグラバの出力ピンをレンダラの入力ピンに接続します。
                hr = m_GraphBuilder.Connect(pinOutOfTransformFilter, pDummy);
                DsError.ThrowExceptionForHR(hr);

                // Read only after the grabber output is connected, because the negotiated media
                // type exists only then.
                SaveSizeInfo(sampleGrabber);

                // 表示先のコントロールを設定
                if (m_renderControl != null)
                {
                    IVideoWindow videoWindow = m_GraphBuilder as IVideoWindow;
                    hr = videoWindow.put_Owner(m_renderControl.Handle);
                    DsError.ThrowExceptionForHR(hr);

                    hr = videoWindow.put_WindowStyle(WindowStyle.Child | WindowStyle.ClipSiblings | WindowStyle.ClipChildren);
                    DsError.ThrowExceptionForHR(hr);

                    hr = videoWindow.put_Visible(OABool.True);
                    DsError.ThrowExceptionForHR(hr);

                    Rectangle rc = m_renderControl.ClientRectangle;
                    hr = videoWindow.SetWindowPosition(0, 0, rc.Right, rc.Bottom);//矩形の大きさ変更
                    DsError.ThrowExceptionForHR(hr);

                    // Keeps the video window filling the control; Dispose removes this handler.
                    m_renderControl.SizeChanged += new EventHandler(m_renderControl_SizeChanged);
                }
                //m_renderControlがnullだった場合、ウィンドウの表示はなし

                IMediaPosition mediaPosition = this.MediaPosition;

                // Stop time in seconds; BufferCB and IsEnd compare positions against it.
                hr = mediaPosition.get_StopTime(out this.m_endTime);
                DsError.ThrowExceptionForHR(hr);
            }
            finally
            {
                // Every local COM reference is released whether setup succeeded or failed; only
                // the graph itself stays in m_GraphBuilder.
                if (sampleGrabber != null)
                {
                    Marshal.ReleaseComObject(sampleGrabber);
                    sampleGrabber = null;
                }
                if (sourceFilter != null)
                {
                    Marshal.ReleaseComObject(sourceFilter);
                    sourceFilter = null;
                }
                if (pinOutOfSourceFilter != null)
                {
                    Marshal.ReleaseComObject(pinOutOfSourceFilter);
                    pinOutOfSourceFilter = null;
                }
                if (pDummy != null)
                {
                    Marshal.ReleaseComObject(pDummy);
                    pDummy = null;
                }
                if (pinInOfTransformFilter != null)
                {
                    Marshal.ReleaseComObject(pinInOfTransformFilter);
                    pinInOfTransformFilter = null;
                }
                if (pinOutOfTransformFilter != null)
                {
                    Marshal.ReleaseComObject(pinOutOfTransformFilter);
                    pinOutOfTransformFilter = null;
                }
                if (captureGraphBuilder != null)
                {
                    Marshal.ReleaseComObject(captureGraphBuilder);
                    captureGraphBuilder = null;
                }
            }
        }

        /// <summary>
        /// コントロールのサイズが変わった時の挙動
        /// </summary>
        private void m_renderControl_SizeChanged(object sender, EventArgs e)
        {
            // m_GraphBuilder is null after CloseInterfaces, so the as-cast gives null and a late
            // resize does nothing.
            IVideoWindow videoWindow = m_GraphBuilder as IVideoWindow;
            if (videoWindow != null)
            {
                Rectangle rc = m_renderControl.ClientRectangle;

                int hr = videoWindow.SetWindowPosition(0, 0, rc.Right, rc.Bottom);
                DsError.ThrowExceptionForHR(hr);
            }

        }

        //サンプルの情報を保存しておく
        private void SaveSizeInfo(ISampleGrabber sampGrabber)
        {
            int hr;
            //ムービーなりカメラなりの実際のフレームサイズを確認する
            AMMediaType media = new AMMediaType();
            // The connected type carries the real frame size and bit depth, which the type
            // requested in ConfigureSampleGrabber leaves open.
            hr = sampGrabber.GetConnectedMediaType(media);
            DsError.ThrowExceptionForHR(hr);

            if (media.formatType != FormatType.VideoInfo || media.formatPtr == IntPtr.Zero)
            {
                throw new NotSupportedException("Unknown Grabber Media Format");
            }

            VideoInfoHeader videoInfoHeader = (VideoInfoHeader)Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));
            m_videoWidth = videoInfoHeader.BmiHeader.Width;
            m_videoHeight = videoInfoHeader.BmiHeader.Height;
            // Rows are padded to a multiple of 4 bytes: width 321 at 24 bits gives 963, and 963 %
            // 4 = 3 adds 1, for a stride of 964.
            m_stride = m_videoWidth * (videoInfoHeader.BmiHeader.BitCount / 8);
            if ((m_stride % 4) != 0)
            {
                m_stride += 4 - (m_stride % 4);
            }

            // Frees the format block that the grabber allocated for this copy.
            DsUtils.FreeAMMediaType(media);
            media = null;
        }

        /// <summary>
        /// サンプルグラバで扱えるメディアフォーマットをグラフに通知する
        /// </summary>
        private void ConfigureSampleGrabber(ISampleGrabber sampGrabber)
        {
            AMMediaType media = new AMMediaType();
            media.majorType = MediaType.Video;
            media.subType = MainData.mediaSubType;
            media.formatType = FormatType.VideoInfo;

            int hr = sampGrabber.SetMediaType(media);
            DsError.ThrowExceptionForHR(hr);
            DsUtils.FreeAMMediaType(media);
            media = null;

            // Mode 1 selects BufferCB, which receives a pointer to the frame bytes, instead of
            // SampleCB.
            hr = sampGrabber.SetCallback(this, 1);
            DsError.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// Directshow関連の開放
        /// </summary>
        private void CloseInterfaces()
        {
            if (m_GraphBuilder != null)
            {
                try
                {
                    // Errors from Stop are swallowed so that the graph reference is still
                    // released.
                    IMediaControl mediaControl = m_GraphBuilder as IMediaControl;

                    mediaControl.Stop();
                }
                catch (Exception)
                {
                }
            }

            if (m_GraphBuilder != null)
            {
                Marshal.ReleaseComObject(m_GraphBuilder);
                m_GraphBuilder = null;
            }
            GC.Collect();
        }

        int ISampleGrabberCB.SampleCB(double SampleTime, IMediaSample pSample)
        {
            // Not used in buffer mode, but the sample reference is still released.
            Marshal.ReleaseComObject(pSample);
            return 0;
        }

        int ISampleGrabberCB.BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
        {
            // Only the first callback after Start or SeekToHead raises the priority of the thread
            // that calls BufferCB.
            if (firstCallBufferCB)
            {
                Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
                firstCallBufferCB = false;
            }
            // Exceptions from subscribers are swallowed, so the streaming thread always gets 0
            // back.
            try
            {
                //静止画取得イベント登録しているかどうかチェックし、登録していて入れば呼ぶ
                if (BufferCBEvent != null)
                {
                    BufferCBEvent(this, pBuffer);
                }
            }
            catch (Exception) 
            {
                // メソッドが帰ってくるまで、引数で渡している情報は存在しているはずなので
                // ここではなにもしない
            }
            finally
            {
                if (this.VideoEndingEvent != null)
                {
                    // A frame within 0.25 s of the stop time counts as the end, because the last
                    // sample time may never reach m_endTime exactly. Only the first such frame
                    // raises the end, until SeekToHead rewinds.
                    if (SampleTime >= this.m_endTime - 0.25 && !this.endEventQueued)//動画終了かの判定
                    {
                        this.endEventQueued = true;
                        // The handler runs on a thread-pool thread, so BufferCB returns without
                        // waiting for it.
                        ThreadPool.QueueUserWorkItem(new WaitCallback(this.VideoEndingEventQueueCall));
                    }
                }
            }

            return 0;
        }

        private void VideoEndingEventQueueCall(object obj)
        {
            // Checked again because subscribers may have detached after the work item was queued.
            if (this.VideoEndingEvent != null)
            {
                this.VideoEndingEvent.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// ポーズ。一時停止
        /// </summary>
        public void Pause()
        {
            // The graph is halted with IMediaControl.Stop; Stop() below also rewinds.
            IMediaControl mediaControl = this.MediaControl;
            if (mediaControl != null)
            {
                int hr = mediaControl.Stop();
                DsError.ThrowExceptionForHR(hr);
            }
        }

        /// <summary>
        /// Pause()とSeekToHead()を呼び出す
        /// </summary>
        public void Stop()
        {
            this.Pause();
            this.SeekToHead();
        }

        /// <summary>
        /// 先頭にもどる
        /// </summary>
        public void SeekToHead()
        {
            IMediaPosition mediaPosition = this.MediaPosition;
            if (mediaPosition != null)
            {
                // Rewinding also resets both flags, so the next pass raises the thread priority
                // again and can raise VideoEndingEvent once more.
                int hr = mediaPosition.put_CurrentPosition(0);
                DsError.ThrowExceptionForHR(hr);
                this.firstCallBufferCB = true;
                this.endEventQueued = false;
            }
        }

        public bool IsEnd()
        {
            IMediaPosition mediaPosition = this.MediaPosition;
            if (mediaPosition != null)
            {
                double currentTime;
                int hr = mediaPosition.get_CurrentPosition(out currentTime);
                DsError.ThrowExceptionForHR(hr);
                // An exact comparison, without the 0.25 s margin that BufferCB uses.
                return this.m_endTime <= currentTime;
            }

            return false;
        }

        public void Dispose()
        {
            // Detaches the resize handler added in SetupGraph before the graph is released.
            if (m_renderControl != null)
                m_renderControl.SizeChanged -= new EventHandler(m_renderControl_SizeChanged);
            CloseInterfaces();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// デストラクタ
        /// </summary>
        ~Capture()
        {
            Dispose();
        }

        private IGraphBuilder m_GraphBuilder;
        private Control m_renderControl;
        private double m_endTime;

        /// <summary>
        /// Set from the connected media type; m_stride is the 4-byte-aligned row length of a frame
        /// buffer.
        /// </summary>
        public int m_videoWidth;
        public int m_videoHeight;
        public int m_stride;

        public int m_Count;

        /// <summary>
        /// 1回目のバッファ取得かの判定。最初の呼び出しでスレッドの優先度を上げる
        /// </summary>
        private bool firstCallBufferCB;

        /// <summary>
        /// 終了イベントをすでに発行したかどうか。先頭に戻るまで二度目は発行しない
        /// </summary>
        private bool endEventQueued;
    }
}
