/*
 * Saves and loads GDI+ images through a DirectCopyStream, calling gdiplus.dll directly when
 * possible and using the System.Drawing stream path otherwise. A static constructor uses
 * reflection to look up three private members: Image's native handle field, Bitmap's factory that
 * takes a native pointer, and the internal dispose call. The direct path runs only when all three
 * resolve. On that path the stream is wrapped in MyComStream, a COM IStream adapter that forwards
 * reads, writes, seeks and size queries to the DirectCopyStream's pointer-based members.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;

namespace Belrolix.Etc.Drawing
{
    public static class ImageHelper
    {
        /// <summary>
        /// If Type.GetType returns null, or the nested type is missing, the next member access
        /// throws NullReferenceException. That exception is caught, so fastCall keeps its default
        /// of false and both public methods use the managed fallback.
        /// </summary>
        static ImageHelper()
        {

            try
            {
                Image_nativeImage = typeof(Image).GetField("nativeImage", BindingFlags.NonPublic | BindingFlags.Instance);
                Bitmap_FromGDIplus = typeof(Bitmap).GetMethod("FromGDIplus", BindingFlags.NonPublic | BindingFlags.Static);
                Type safeNativeMethods = Type.GetType("System.Drawing.SafeNativeMethods, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
                Type gdip = safeNativeMethods.GetNestedType("Gdip", BindingFlags.NonPublic);
                Gdip_GdipDisposeImage = gdip.GetMethod("GdipDisposeImage", BindingFlags.NonPublic | BindingFlags.Static);
                // The native path is used only when every reflected member resolved.
                fastCall = Image_nativeImage != null && Bitmap_FromGDIplus != null && Gdip_GdipDisposeImage != null;
            }
            catch (NullReferenceException)
            {

            }
        }
        /// <summary>
        /// Writes the image to the stream in the encoder's format. The direct path, like the
        /// fallback's null argument, passes no encoder parameters (IntPtr.Zero). Only the encoder's
        /// Clsid is sent, by ref, as GDI+ expects.
        /// </summary>
        public static void Save(Image image, DirectCopyStream stream, ImageCodecInfo encoder)
        {
            if(image == null) { throw new ArgumentException("image"); }
            if (stream == null) { throw new ArgumentNullException("stream"); }
            if (encoder == null) { throw new ArgumentNullException("encoder"); }
            if (!fastCall)
            {
                image.Save(stream, encoder, null);
                return;
            }

            int status = 0;
            Guid guid = encoder.Clsid;
            // Reads the image's private native pointer. The HandleRef pairs it with the managed
            // image so the image stays reachable for the duration of the native call.
            IntPtr nativeImage = (IntPtr)Image_nativeImage.GetValue(image);
            status = GdiPlusMethods.GdipSaveImageToStream(new HandleRef(image, nativeImage), new MyComStream(stream), ref guid, IntPtr.Zero);
            // Any nonzero GDI+ status is a failure and is turned into an exception.
            if (status != 0)
            {
                throw GdiPlusMethods.StatusException(status);
            }
        }
        /// <summary>
        /// Decodes a bitmap from a seekable stream. The seekability check runs before either path,
        /// so the fallback rejects the same streams. The fallback passes false so no color
        /// correction is applied.
        /// </summary>
        public static Bitmap LoadImage(DirectCopyStream stream)
        {
            if (stream == null)
            {
                throw new ArgumentException("InvalidArgument", "stream");
            }
            if (!(stream.CanSeek)) { throw new ArgumentException("シークできない", "stream"); }
            if (!fastCall) { return new Bitmap(stream, false); }
            IntPtr bitmap = IntPtr.Zero;
            // GDI+ pulls the data through the MyComStream adapter and returns a raw native bitmap
            // pointer in bitmap.
            int status = GdiPlusMethods.GdipCreateBitmapFromStream(new MyComStream(stream), out bitmap);
            if (status != 0)
            {
                throw GdiPlusMethods.StatusException(status);
            }
            // Forces GDI+ to validate the image now, so a corrupt stream fails here rather than on
            // first use. On failure the native bitmap is released through the reflected dispose
            // call before throwing, since no managed object holds it yet.
            status = GdiPlusMethods.GdipImageForceValidation(bitmap);
            if (status != 0)
            {
                Gdip_GdipDisposeImage.Invoke(null, new object[] { new HandleRef(null, bitmap) });
                throw GdiPlusMethods.StatusException(status);
            }
            // Wraps the validated native pointer in a managed Bitmap through the private factory
            // found in the static constructor.
            return (Bitmap)Bitmap_FromGDIplus.Invoke(null, new object[] { bitmap });
        }
        internal static FieldInfo Image_nativeImage;
        internal static MethodInfo Bitmap_FromGDIplus;
        internal static MethodInfo Gdip_GdipDisposeImage;
        /// <summary>
        /// Set only in the static constructor; it selects between the native and managed paths in
        /// Save and LoadImage.
        /// </summary>
        private static bool fastCall;
    }
    #region MSCorlibUsingGdiPlus
    /// <summary>
    /// P/Invoke declarations for gdiplus.dll; each returns a GDI+ status code where 0 means
    /// success.
    /// </summary>
    internal class GdiPlusMethods
    {
        [DllImport("gdiplus.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        internal static extern int GdipSaveImageToStream(HandleRef image, IStream stream, ref Guid classId, HandleRef encoderParams);
        [DllImport("gdiplus.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        internal static extern int GdipSaveImageToStream(HandleRef image, IStream stream, ref Guid classId, IntPtr encoderParams);
        [DllImport("gdiplus.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        internal static extern int GdipCreateBitmapFromStream(IStream stream, out IntPtr bitmap);
        [DllImport("gdiplus.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        internal static extern int GdipImageForceValidation(HandleRef image);
        [DllImport("gdiplus.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        internal static extern int GdipImageForceValidation(IntPtr image);


        /// <summary>
        /// Returns an ExternalException with the same fixed message and HRESULT whatever status is
        /// passed in.
        /// </summary>
        internal static Exception StatusException(int status)
        {
            return new ExternalException("GdiplusUnknown", -2147418113);
        }
    }
    /// <summary>
    /// Exposes a DirectCopyStream to GDI+ as a COM IStream. Region locking is a no-op, and CopyTo,
    /// Clone, Revert and SetSize throw NotImplementedException.
    /// </summary>
    internal sealed class MyComStream : IStream
    {
        private const int STREAM_SEEK_SET = 0;
        private const int STREAM_SEEK_CUR = 1;
        private const int STREAM_SEEK_END = 2;

        /// <summary>
        /// 現在操作中のDirectCopyStreamを格納します。
        /// </summary>
        public readonly DirectCopyStream BaseStream;

        #region IStream_MethodSet

        /// <summary>
        /// Flushes the underlying stream whatever commit flags are given.
        /// </summary>
        public void Commit(int grfCommitFlags)
        {
            this.BaseStream.Flush();
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {

        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {

        }

        #endregion
        #region Not_FullSupport
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            throw new NotImplementedException();
        }

        public void Clone(out IStream ppstm)
        {
            throw new NotImplementedException();
        }

        public void Revert()
        {
            throw new NotImplementedException();
        }
        public void SetSize(long value)
        {
            throw new NotImplementedException();
        }
        #endregion

        /// <summary>
        /// Only cbSize is filled in, from the stream length; every other STATSTG field keeps its
        /// default and grfStatFlag is not read.
        /// </summary>
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
            pstatstg.cbSize = this.BaseStream.Length;
        }

        /// <summary>
        /// Turns a COM origin and offset into a new Position, throwing ExternalException when the
        /// target lies past the end. Example with length 100 and position 40: SEEK_CUR with 70
        /// gives 110 and throws, while -10 gives 30. SEEK_END with -20 gives 80, and any positive
        /// offset throws. An unrecognised origin leaves the position unchanged.
        /// </summary>
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            long currentPosition = this.BaseStream.Position;
            long length = this.BaseStream.Length;

            switch (dwOrigin)
            {
                case STREAM_SEEK_SET:
                    if (dlibMove > length)
                    {
                        throw new ExternalException();
                    }
                    this.BaseStream.Position = dlibMove;
                    break;
                case STREAM_SEEK_CUR:
                    if (dlibMove + currentPosition > length)
                    {
                        throw new ExternalException();
                    }
                    this.BaseStream.Position = currentPosition + dlibMove;
                    break;
                case STREAM_SEEK_END:
                    if (dlibMove > 0)
                    {
                        throw new ExternalException();
                    }
                    this.BaseStream.Position = length + dlibMove;
                    break;
            }
            // A zero pointer means the caller does not want the new position; otherwise it is
            // written as a 64-bit value.
            if (plibNewPosition == IntPtr.Zero)
            {
                return;
            }
            Marshal.WriteInt64(plibNewPosition, this.BaseStream.Position);
        }
        internal MyComStream(DirectCopyStream dataStream)
        {
            if (dataStream == null)
            {
                throw new ArgumentNullException("dataStream");
            }
            this.BaseStream = dataStream;
        }
        /// <summary>
        /// Hands the native buffer pointer straight to the stream's own Read, with no intermediate
        /// managed array, and returns its byte count.
        /// </summary>
        public int Read(IntPtr pv, int cb)
        {
            return this.BaseStream.Read(pv, cb);
        }

        /// <summary>
        /// Passes the native pointer directly to the stream's Write and returns the number of bytes
        /// it reports.
        /// </summary>
        public int Write(IntPtr pv, int cb)
        {
            return this.BaseStream.Write(pv, cb);
        }
    }
    #endregion
    #region ExtraClasses
    // ストリーム処理簡略化
    // ゼロバイトコピー
    /// <summary>
    /// ゼロバイトコピーを実装した<see cref="System.IO.Stream"/>
    /// </summary>
    public abstract class DirectCopyStream : System.IO.Stream
    {
        #region DirectCopyMethods
        /// <summary>
        /// このストリーム固有の方法で内容を読み込みます。
        /// </summary>
        /// <param name="buf">ストリームから。</param>
        /// <param name="length">読み込む</param>
        /// <returns>読み込んだバイト数</returns>
        public abstract int Read(IntPtr buf, int length);
        /// <summary>
        /// このストリーム固有の方法で内容を書き込みます。
        /// </summary>
        /// <param name="buf">ストリームに</param>
        /// <param name="length">書き込む</param>
        /// <returns>書き込んだバイト数</returns>
        public abstract int Write(IntPtr buf, int length);
        #endregion
    }
    #endregion
}
