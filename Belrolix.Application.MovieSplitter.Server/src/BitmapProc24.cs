/*
 * Wraps a 24-bit RGB pixel buffer, either locked from a Bitmap or given as a raw pointer, and
 * moves its bytes between that memory and a managed byte array. A caller constructs it, supplies
 * an array through SetBuffer, copies pixels in with SetFromBitmap, edits them through the indexer
 * and writes them back with SetToBitmap. SetToBitmapFromOther instead copies a rectangle straight
 * from another instance's memory, row by row. Both constructors turn a negative stride into a
 * positive row length, with ptr at the lowest-addressed row, and Dispose unlocks the Bitmap only
 * for the Bitmap-based constructor.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;

namespace Belrolix.Application.MovieSplitter.Server
{
    /// <summary>
    /// 24bpp BitmapDataを操作するためのクラスです。
    /// </summary>
    public class BitmapProc24 : IDisposable
    {
        /// <summary>
        /// Dispose関数がすでに呼び出されているかどうかのフラグです。
        /// </summary>
        private bool flagDispose = false;

        /// <summary>
        /// Bitmapインスタンスです。画像の幅、高さ情報はここから取得します。
        /// </summary>
        private readonly Bitmap bitmap;

        /// <summary>
        /// 画像の幅を設定、取得します。
        /// </summary>
        public readonly int Width;

        /// <summary>
        /// 画像の高さを設定、取得します。
        /// </summary>
        public readonly int Height;

        /// <summary>
        /// LockBits関数から取得したBitmapDataオブジェクトです。
        /// </summary>
        private BitmapData bitmapData;

        /// <summary>
        /// 24bpp画像バッファへのポインタです。
        /// </summary>
        private IntPtr ptr;

        /// <summary>
        /// 24bpp画像バッファへのポインタです。
        /// </summary>
        private IntPtr realPtr;

        /// <summary>
        /// strideの符号なし番号です。
        /// </summary>
        private int stride;

        /// <summary>
        /// strideです。
        /// </summary>
        private int realStride;

        /// <summary>
        /// 画像のデータ長です。
        /// </summary>
        private int bytes;

        /// <summary>
        /// 画像データペイロードを操作するための一次元byte配列です。
        /// </summary>
        private byte[] data;

        /// <summary>
        /// BitmapProc24の新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="bmp">操作する24bppRgbフォーマットのbitmapです。</param>
        /// <param name="imageLockMode">ビットマップにアクセスの仕方を指定する値です。</param>
        public BitmapProc24(Bitmap bmp, ImageLockMode imageLockMode)
        {
            // Only Format24bppRgb is accepted, because the row lengths and offsets here assume
            // three bytes per pixel.
            if (bmp.PixelFormat != PixelFormat.Format24bppRgb)
            {
                throw new ArgumentException();
            }

            this.bitmap = bmp;
            this.Width = bmp.Width;
            this.Height = bmp.Height;

            Rectangle rect = new Rectangle(0, 0, this.Width, this.Height);
            // The whole image is locked, and the lock is held until Dispose() calls UnlockBits.
            this.bitmapData = bmp.LockBits(rect, imageLockMode, PixelFormat.Format24bppRgb);

            this.realStride = this.bitmapData.Stride;
            this.realPtr = this.bitmapData.Scan0;

            // A negative stride means rows run bottom-up from Scan0, so ptr moves back to the row
            // at the lowest address. For Height 3 and stride -12, ptr = Scan0 + 2 × (-12) = Scan0
            // - 24 and stride becomes 12, so the block copies read 36 contiguous bytes from there.
            if (this.realStride < 0)
            {
                this.stride = -this.realStride;
                this.ptr = (IntPtr)((Int64)this.realPtr + (this.Height - 1) * this.realStride);
            }
            else
            {
                this.ptr = this.realPtr;
                this.stride = this.realStride;
            }

            // bytes includes row padding: with Width 5 and a stride of 16, each row has 15 pixel
            // bytes but 16 bytes count toward the total.
            this.bytes = this.stride * this.Height;
        }

        /// <summary>
        /// BitmapProc24の新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="scan0">画像のデータへのポインタ</param>
        /// <param name="width">画像のへ幅</param>
        /// <param name="height">画像の高さ</param>
        /// <param name="stride">画像のデータの1行の長さ。</param>
        public BitmapProc24(IntPtr scan0, int width, int height, int stride)
        {
            // No Bitmap is held, so Dispose unlocks nothing and the memory at scan0 stays owned by
            // the caller.
            this.bitmap = null;
            this.Width = width;
            this.Height = height;

            this.realStride = stride;
            this.realPtr = scan0;

            if (this.realStride < 0)
            {
                this.stride = -this.realStride;
                this.ptr = (IntPtr)((Int64)this.realPtr + (height - 1) * this.realStride);
            }
            else
            {
                this.ptr = this.realPtr;
                this.stride = this.realStride;
            }

            this.bytes = this.stride * height;
        }

        /// <summary>
        /// 画像データペイロードへのアクセスを可能にします。
        /// 画像データのサイズをバイト数で持っているbytes変数の値から配列を生成します。
        /// </summary>
        public void SetBuffer()
        {
            // The array is sized to DataLength, which is exactly what SetFromBitmap and
            // SetToBitmap copy.
            this.SetBuffer(new byte[this.bytes]);
        }

        /// <summary>
        /// 画像データペイロードへのアクセスを可能にします。
        /// 画像のデータを保存するための一次元byte配列を登録します。
        /// </summary>
        /// <param name="buf">画像データペイロードのclone。</param>
        public void SetBuffer(byte[] buf)
        {
            // data stays null until a SetBuffer overload runs, so call one before the copy methods
            // or the indexer. An array passed in must hold at least DataLength bytes.
            this.data = buf;
        }

        /// <summary>
        /// 画像データペイロードの先頭から次元byte配列へのデータ取り込みを開始して、配列へ転送し終わったところで操作を完了します。
        /// </summary>
        public void SetFromBitmap()
        {
            // The copy starts at the lowest-addressed row, so with a negative stride the bottom
            // image row comes first in data.
            Marshal.Copy(this.ptr, this.data, 0, this.bytes);
        }

        /// <summary>
        /// 一文元byte配列から画像データペイロードへのデータ取り込みを開始して、画像データペイロードへ転送し終わったところで操作を完了します。
        /// </summary>
        public void SetToBitmap()
        {
            // The whole array, padding bytes included, is written over the same memory range that
            // SetFromBitmap read.
            Marshal.Copy(this.data, 0, this.ptr, this.bytes);
        }

        /// <summary>
        /// Copies a Width × Height region of src with its top-left pixel at (x, y) into this
        /// instance's memory, using buf as a per-row staging area of at least OneLineDataLength
        /// bytes. Offsets use src's signed stride from its Scan0. For x = 10, y = 5 and a src
        /// stride of 960, reading starts at realPtr + 4800 + 30, and the region must lie inside
        /// src.
        /// </summary>
        public void SetToBitmapFromOther(BitmapProc24 src, int x, int y, byte[] buf)
        {
            int width = this.OneLineDataLength;
            long offset = (Int64)src.realPtr + src.realStride * y + x * 3;

            for (int i = 0; i < this.Height; i++)
            {
                IntPtr readPtr = (IntPtr)(offset + src.realStride * i);
                Marshal.Copy(readPtr, buf, 0, width);
                // Destination rows are written at realPtr + realStride*i, in the same row order as
                // src, so only the pixel bytes are copied and the padding at the end of each row is
                // left as it was.
                Marshal.Copy(buf, 0, (IntPtr)((Int64)this.realPtr + this.realStride * i), width);
            }
        }

        /// <summary>
        /// 先頭から何バイト目のデータを取得または格納できます。
        /// </summary>
        /// <param name="index">先頭から何バイト目のデータか。</param>
        /// <returns>指定したバイト位置のデータを返す。</returns>
        public byte this[int index]
        {
            // index is a raw byte offset into data: pixel (px, py) starts at py × (DataLength /
            // Height) + px × 3, with bytes in blue, green, red order as Format24bppRgb stores
            // them.
            get { return this.data[index]; }
            set { this.data[index] = value; }
        }

        /// <summary>
        /// 画像のデータ長を取得します。
        /// </summary>
        public int DataLength
        {
            get { return this.bytes; }
        }

        /// <summary>
        /// 画像のデータの1行の長さをバイト数で取得します。
        /// </summary>
        public int OneLineDataLength
        {
            // Excludes row padding, unlike DataLength / Height; for Width 5 this is 15.
            get { return this.Width * 3; }
        }

        /// <summary>
        /// BitmapProc24によって保持されているRGB値の1次元配列から再びBitmapのインスタンスを生成します。
        /// </summary>
        /// <returns>生成されたBitmapインスタンス</returns>
        public Bitmap CreateBitmap()
        {
            // The new Bitmap reads pixels at realPtr instead of copying them, so that memory must
            // outlive it. Changes made in data appear in it only after SetToBitmap.
            return new Bitmap(this.Width, this.Height, this.realStride, PixelFormat.Format24bppRgb, this.realPtr);
        }

        /// <summary>
        /// 処理済みの操作データを画像データペイロードへ転送し、操作を完了します。
        /// </summary>
        /// <param name="flag">処理済みの操作データを画像データペイロードへ転送する指示のフラグ。</param>
        protected virtual void Dispose(bool flag)
        {
            // The flag makes repeated calls do nothing. UnlockBits runs only on the Dispose()
            // path, not from the finalizer.
            if (!this.flagDispose)
            {
                if (flag)
                {
                    if (bitmap != null)
                    {
                        this.bitmap.UnlockBits(this.bitmapData);
                    }
                }

                this.flagDispose = true;
            }
        }

        /// <summary>
        /// Dispose(bool)関数を呼び出して、処理済みの操作データを画像データペイロードへ転送し、その後で、GCで自動的にファイナライザが呼び出されないようにするメソッドです。
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// ファイナライザです。
        /// </summary>
        ~BitmapProc24()
        {
            this.Dispose(false);
        }
    }
}
