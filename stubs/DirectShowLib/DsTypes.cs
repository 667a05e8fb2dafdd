// DirectShow の代用品 (スタブ) です。DirectShow はこの環境にないため、呼び出し側が使う型だけを持ちます。
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    /// <summary>
    /// メディアの主タイプです。
    /// </summary>
    public static class MediaType
    {
        public static readonly Guid Video = new Guid("68b6b2cf-13fc-43c7-9076-18e13696a0d0");
    }

    /// <summary>
    /// メディアのサブタイプです。
    /// </summary>
    public static class MediaSubType
    {
        public static readonly Guid RGB24 = new Guid("46a329cb-ae89-4e9d-b189-9bbc2364a740");
    }

    /// <summary>
    /// メディアのフォーマットの種類です。
    /// </summary>
    public static class FormatType
    {
        public static readonly Guid VideoInfo = new Guid("377e8a08-053b-43ab-b261-9149dfa99f96");
    }

    /// <summary>
    /// メディアタイプです。formatPtr は <see cref="DsUtils.FreeAMMediaType"/> で解放します。
    /// </summary>
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public Guid formatType;
        public IntPtr formatPtr;
    }

    /// <summary>
    /// ビットマップの大きさと色数です。
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        /// <summary>
        /// DirectShowLib's BitmapInfoHeader starts with a Size field and also has Planes,
        /// Compression and further fields; this stub has only these three, so its marshalled size
        /// and layout differ.
        /// </summary>
        public int Width;
        public int Height;
        public short BitCount;
    }

    /// <summary>
    /// ビデオのフォーマットです。
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public BitmapInfoHeader BmiHeader;
    }

    /// <summary>
    /// ピンの向きです。
    /// </summary>
    public enum PinDirection
    {
        Input,
        Output
    }

    /// <summary>
    /// ビデオウィンドウのスタイルです。
    /// </summary>
    [Flags]
    public enum WindowStyle
    {
        Child = 1,
        ClipSiblings = 2,
        ClipChildren = 4
    }

    /// <summary>
    /// OLE オートメーションの真偽値です。
    /// </summary>
    public enum OABool
    {
        False = 0,
        True = -1
    }

    /// <summary>
    /// メディアタイプの補助関数です。
    /// </summary>
    public static class DsUtils
    {
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType.formatPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
                mediaType.formatPtr = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// HRESULT を扱います。
    /// </summary>
    public static class DsError
    {
        internal const int S_OK = 0;
        internal const int S_FALSE = 1;
        internal const int E_FAIL = unchecked((int)0x80004005);
        internal const int VFW_E_ALREADY_CONNECTED = unchecked((int)0x80040204);
        internal const int VFW_E_NOT_CONNECTED = unchecked((int)0x80040209);
        internal const int VFW_E_UNSUPPORTED_STREAM = unchecked((int)0x80040265);

        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
        }
    }

    /// <summary>
    /// フィルタのピンを探します。
    /// </summary>
    public static class DsFindPin
    {
        /// <summary>
        /// 指定の向きで index 番目のピンを返します。無ければ null です。
        /// </summary>
        public static IPin ByDirection(IBaseFilter vSource, PinDirection vDir, int iIndex)
        {
            // This stub casts to its own Filter instead of enumerating pins through COM as
            // DirectShowLib does, so a filter of any other type throws InvalidCastException.
            return ((Filter)vSource).FindPin(vDir, iIndex);
        }
    }
}
