/*
 * Reads received bytes out of one reusable array: the caller fills the array from GetBuffer, marks
 * how many bytes are valid with FastSetLength, then reads from Position through the array or
 * IntPtr overloads of Read. Both Read methods clamp the count with Available and advance the
 * position by what they copied. Write and SetLength throw NotSupportedException, so the length
 * changes only through FastSetLength.
 */
using System;
using System.IO;

using Belrolix.Etc.Drawing;
using System.Runtime.InteropServices;

namespace Belrolix.Application.MovieSplitter
{
	/// <summary>
	/// 受信用の簡易メモリストリームクラス
	/// </summary>
	sealed class ByteBufferStream : DirectCopyStream
	{
		//-----------------------------------------------------
		#region Fields
		//-----------------------------------------------------

		/// <summary>バッファ</summary>
		private byte[] _buffer;

		/// <summary>使用している長さ</summary>
		private int _length;

		/// <summary>現在位置</summary>
		private int _position;

		//-----------------------------------------------------
		#endregion
		//-----------------------------------------------------

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="capacity">サイズ</param>
		public ByteBufferStream(int capacity)
		{
			_buffer = new byte[capacity];
		}

		/// <summary>
		/// 書き込みバッファをフラッシュする
		/// </summary>
		public override void Flush()
		{
		}

		/// <summary>
		/// 内部のバッファを直接取得する
		/// </summary>
		public byte[] GetBuffer()
		{
			// The Capacity setter replaces this array, so an array obtained here before that
			// change no longer backs the stream.
			return _buffer;
		}

		/// <summary>
		/// 現在位置から読み込めるバイト数
		/// </summary>
		private int Available(int count)
		{
			// Clamps count to the bytes left: with length 100, position 90 and count 30 it gives
			// 10, and a position at or past the length gives 0, so Read then returns 0.
			return Math.Max(0, Math.Min(count, _length - _position));
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int n = Available(count);
			Buffer.BlockCopy(_buffer, _position, buffer, offset, n);
			_position += n;
			return n;
		}

		/// <summary>
		/// シーク
		/// </summary>
		public override long Seek(long offset, SeekOrigin loc)
		{
			switch (loc)
			{
				case SeekOrigin.Begin:
					// No bounds check is made, so the position can land past the length, where
					// reads return 0.
					_position = (int)offset;
					break;
				case SeekOrigin.Current:
					_position += (int)offset;
					break;
				case SeekOrigin.End:
					_position = _length + (int)offset;
					break;
			}
			return _position;
		}

		/// <summary>
		/// SetLengthメソッド
		/// </summary>
		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// バッファを確保しなおさずに長さを決める
		/// </summary>
		public void FastSetLength(long value)
		{
			// Existing bytes are kept, not cleared; a position beyond the new length is pulled
			// back, so position 50 with a new length of 20 becomes 20.
			if (value > _buffer.Length)
			{
				throw new ArgumentOutOfRangeException("value");
			}
			_length = (int)value;
			if (_position > _length)
			{
				_position = _length;
			}
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		//-----------------------------------------------------
		#region Properties
		//-----------------------------------------------------

		/// <summary>
		/// 読み込み可能かどうか
		/// </summary>
		public override bool CanRead
		{
			get { return true; }
		}

		/// <summary>
		/// シーク可能かどうか
		/// </summary>
		public override bool CanSeek
		{
			get { return true; }
		}

		/// <summary>
		/// 書き込み可能かどうか
		/// </summary>
		public override bool CanWrite
		{
			// 読み込み専用なので常にfalseを返す。
			get { return false; }
		}

		/// <summary>
		/// バッファサイズ。変更すると、使用している部分を新しいバッファにコピーする
		/// </summary>
		public int Capacity
		{
			get
			{
				return _buffer.Length;
			}
			set
			{
				// Copies only the first _length bytes; a new size below the current length makes
				// BlockCopy throw and leaves the old array in place.
				byte[] buffer = new byte[value];
				Buffer.BlockCopy(_buffer, 0, buffer, 0, _length);
				_buffer = buffer;
			}
		}

		/// <summary>
		/// 長さ
		/// </summary>
		public override long Length
		{
			get { return _length; }
		}

		/// <summary>
		/// 位置
		/// </summary>
		public override long Position
		{
			get { return _position; }
			set { _position = (int)value; }
		}

		//-----------------------------------------------------
		#endregion
		//-----------------------------------------------------

		/// <summary>
		/// IntPtrに読み込む
		/// </summary>
		public override int Read(IntPtr buf, int length)
		{
			int n = Available(length);
			// buf must point at native memory with room for n bytes; Marshal.Copy does not check
			// its size.
			Marshal.Copy(_buffer, _position, buf, n);
			_position += n;
			return n;
		}

		/// <summary>
		/// IntPtrを書きこむ
		/// </summary>
		public override int Write(IntPtr buf, int length)
		{
			// 読み込み専用なので書き込みはサポートしない。
			throw new NotSupportedException();
		}
	}
}
