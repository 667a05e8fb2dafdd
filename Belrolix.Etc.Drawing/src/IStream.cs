/*
 * Declares the COM IStream so a managed stream can be handed to GDI+ with reads and writes going
 * straight to native memory. The members follow the interface's vtable order, with
 * ISequentialStream's Read and Write first, and COM calls go by slot, so their order must not
 * change.
 */
using System;
using System.Runtime.InteropServices;

namespace Belrolix.Etc.Drawing
{
    /// <summary>
    /// GDI+ にストリームを渡すための COM の IStream です。読み書きはネイティブのメモリを直接受け渡します。
    /// </summary>
    [ComImport]
    [Guid("0000000C-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IStream
    {
        int Read(IntPtr pv, int cb);
        int Write(IntPtr pv, int cb);
        void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition);
        void SetSize(long value);
        void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten);
        void Commit(int grfCommitFlags);
        void Revert();
        void LockRegion(long libOffset, long cb, int dwLockType);
        void UnlockRegion(long libOffset, long cb, int dwLockType);
        void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag);
        void Clone(out IStream ppstm);
    }
}
