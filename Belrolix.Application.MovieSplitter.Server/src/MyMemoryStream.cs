/*
 * Builds a length-prefixed message in a growable byte array. The first HeadSize bytes are
 * reserved, and payload arrives through Write(byte[]) or Write(IntPtr) after them. WriteHeader
 * then stores the payload length in the reserved bytes, so the first HeadSize + Length bytes of
 * GetBuffer form the whole frame. The private fields hold raw array offsets, while Position,
 * Length, the Capacity getter, Seek offsets and FastSetLength take or give payload offsets by
 * adding or subtracting _origin. Reading is unsupported, and once disposed, the members that check
 * _isOpen throw.
 */
using System;
using System.IO;

using Belrolix.Etc.Drawing;
using System.Runtime.InteropServices;

namespace Belrolix.Application.MovieSplitter.Server
{
	/// <summary>
	/// 簡易メモリストリームクラス
	/// </summary>
	sealed class MyMemoryStream : DirectCopyStream
	{
		//-----------------------------------------------------
		#region Fields
		//-----------------------------------------------------

		/// <summary>メモリストリームの最大長</summary>
		const int MemStreamMaxLength = int.MaxValue;
		
		/// <summary>ストリームの先頭に確保するヘッダのサイズ</summary>
		public const int HeadSize = 4;
		
		/// <summary>バッファ</summary>
		private byte[] _buffer;

		/// <summary>バッファサイズ</summary>
		private int _capacity;

		/// <summary>開いているかどうか</summary>
		private bool _isOpen;

		/// <summary>使用している長さ</summary>
		private int _length;

		/// <summary>バッファの先頭</summary>
		private int _origin;

		/// <summary>現在位置</summary>
		private int _position;

		//-----------------------------------------------------
		#endregion
		//-----------------------------------------------------

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="capacity">サイズ</param>
		public MyMemoryStream(int capacity)
		{
			// バッファの初期化
			_buffer = new byte[capacity + HeadSize];
			// The first HeadSize bytes are reserved for the length prefix, so data writes start at
			// offset HeadSize. _capacity is the raw size of the buffer, header included.
			_capacity = _buffer.Length;
			_origin = HeadSize;
			_position = _length = _origin;
			_isOpen = true;
		}

		/// <summary>
		/// 当該ストリームのリソースを開放する
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					// The closed flag is set only on an explicit Dispose; the finally block still
					// runs the base cleanup if anything before it throws.
					_isOpen = false;
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// サイズを決める
		/// </summary>
		private bool EnsureCapacity(int value)
		{
			// Returns true only when a new array was allocated, which Write uses to know the new
			// space is already zeroed.
			if (value <= _capacity)
			{
				return false;
			}
			int newCapacity = value;
			if (newCapacity < 256)
			{
				newCapacity = 256;
			}
			// Growth is at least 256 bytes and at least double the raw size: with _capacity 1004
			// and value 1100, the new size is 2008.
			if (newCapacity < (_capacity * 2))
			{
				newCapacity = (_capacity * 2);
			}
			// The Capacity setter takes this raw byte count, header included, and copies the first
			// _length bytes across.
			Capacity = newCapacity;
			return true;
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
			return _buffer;
		}

		/// <summary>
		/// 読み込みを模して位置だけを進める
		/// </summary>
		internal int InternalEmulateRead(int count)
		{
			if (!_isOpen)
			{
				throw new Exception();
			}
			// The skip is the unwritten remainder clamped to count and to zero: with _length 104,
			// _position 100 and count 10, only 4 is skipped.
			int skipped = _length - _position;
			if (skipped > count)
			{
				skipped = count;
			}
			if (skipped < 0)
			{
				skipped = 0;
			}
			_position += skipped;
			return skipped;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override int ReadByte()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// シーク
		/// </summary>
		public override long Seek(long offset, SeekOrigin loc)
		{
			if (!_isOpen)
			{
				throw new Exception();
			}
			switch (loc)
			{
				case SeekOrigin.Begin:
					{
						// Begin is measured from the payload start, so Seek(0, SeekOrigin.Begin)
						// lands on raw offset 4, just after the header.
						_position = _origin + ((int)offset);
						break;
					}
				case SeekOrigin.Current:
					{
						_position += (int)offset;
						break;
					}
				case SeekOrigin.End:
					{
						_position = _length + ((int)offset);
						break;
					}
			}
			// The return value is the raw offset, header included, unlike the Position getter.
			return _position;
		}

		/// <summary>
		/// SetLengthメソッド
		/// </summary>
		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public void FastSetLength(long value)
		{
			if (!_isOpen)
			{
				throw new Exception();
			}
			// value is a payload length, so 100 gives a raw _length of 104; the buffer never grows
			// here, so a length past the capacity throws.
			int newLength = _origin + ((int)value);
			if (newLength > _capacity)
			{
				throw new Exception();
			}
			_length = newLength;
			// Keeps the position inside the shortened data.
			if (_position > newLength)
			{
				_position = newLength;
			}
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (!_isOpen)
			{
				throw new Exception();
			}
			int newPos = _position + count;
			if (newPos > _length)
			{
				// A position beyond _length, reached by seeking, leaves a gap. It is zeroed so old
				// bytes do not appear in it, unless EnsureCapacity just allocated a fresh, already
				// zeroed array.
				bool clearGap = _position > _length;
				if ((newPos > _capacity) && EnsureCapacity(newPos))
				{
					clearGap = false;
				}
				if (clearGap)
				{
					Array.Clear(_buffer, _length, newPos - _length);
				}
				_length = newPos;
			}
			// Copies of up to 8 bytes go byte by byte, from the last byte down to the first;
			// larger ones use Buffer.BlockCopy.
			if (count <= 8)
			{
				while (--count >= 0)
				{
					_buffer[_position + count] = buffer[offset + count];
				}
			}
			else
			{
				Buffer.BlockCopy(buffer, offset, _buffer, _position, count);
			}
			_position = newPos;
		}

		public override void WriteByte(byte value)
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
			get
			{
				// 書き込み専用なので常にfalseを返す。
				return false;
			}
		}

		/// <summary>
		/// シーク可能かどうか
		/// </summary>
		public override bool CanSeek
		{
			// Seeking and writing are available only until disposal.
			get
			{
				return _isOpen;
			}
		}

		/// <summary>
		/// 書き込み可能かどうか
		/// </summary>
		public override bool CanWrite
		{
			get
			{
				return _isOpen;
			}
		}

		/// <summary>
		/// バッファサイズ(public)
		/// </summary>
		public int Capacity
		{
			get
			{
				if (!_isOpen)
				{
					throw new Exception();
				}
				// Reports payload room, excluding the header, while the setter below takes the raw
				// array size.
				return (_capacity - _origin);
			}
			set
			{
				if (!_isOpen)
				{
					throw new Exception();
				}
				if (value != _capacity)
				{
					if (value > 0)
					{
						byte[] buffer = new byte[value];
						if (_length > 0)
						{
							Buffer.BlockCopy(_buffer, 0, buffer, 0, _length);
						}
						_buffer = buffer;
					}
					else
					{
						// A size of zero or less leaves no array; _capacity still records the
						// value.
						_buffer = null;
					}
					_capacity = value;
				}
			}
		}

		/// <summary>
		/// 長さ
		/// </summary>
		public override long Length
		{
			get
			{
				if (!_isOpen)
				{
					throw new Exception();
				}
				// Counts payload bytes only; the header is not included.
				return (_length - _origin);
			}
		}

		/// <summary>
		/// 位置
		/// </summary>
		public override long Position
		{
			get
			{
				if (!_isOpen)
				{
					throw new Exception();
				}
				return (_position - _origin);
			}
			set
			{
				if (!_isOpen)
				{
					throw new Exception();
				}
				// There is no bounds check: a position past the end is allowed, and the next write
				// starts there.
				_position = _origin + ((int)value);
			}
		}

		//-----------------------------------------------------
		#endregion
		//-----------------------------------------------------

		/// <summary>
		/// ヘッダを書きこむ
		/// </summary>
		public void WriteHeader()
		{
			// Call this after all payload writes, since the header reflects the current Length.
			// The value is stored little-endian: Length 300 (0x12C) becomes bytes 2C 01 00 00.
			int length = (int)Length;
			for (int i = 0; i < HeadSize; i++)
			{
				_buffer[i] = (byte)(length & 0xff);
				length >>= 8;
			}
		}

		/// <summary>
		/// IntPtrを読み込む
		/// </summary>
		public override int Read(IntPtr buf, int length)
		{
			// 書き込み専用なので読み込みはサポートしない。
			throw new NotSupportedException();
		}

		/// <summary>
		/// IntPtrを書きこむ
		/// </summary>
		public override int Write(IntPtr buf, int length)
		{
			if (!_isOpen)
			{
				throw new Exception();
			}

			// Grows like Write(byte[]) but without zeroing a gap, then Marshal.Copy moves length
			// bytes from unmanaged memory into the array at the current position.
			int newPos = _position + length;
			if (newPos > _length)
			{
				if (newPos > _capacity)
				{
					this.EnsureCapacity(newPos);
				}
				_length = newPos;
			}

			// IntPtrを内部のバッファにブロックコピー
			Marshal.Copy(buf, _buffer, _position, length);

			_position = newPos;

			// Always reports the full count as written.
			return length;
		}
	}
}
