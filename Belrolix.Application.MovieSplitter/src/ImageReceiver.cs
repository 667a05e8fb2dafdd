using System;
using System.IO;
using System.Drawing;
using Belrolix.Etc.Drawing;

namespace Belrolix.Application.MovieSplitter
{
	/// <summary>
	/// クライアント側でサーバーから送られてくるイメージバイナリを、ハンドリングするためのクラス
	/// </summary>
	class ImageReceiver
	{
		public const int initBufferSize = 1024 * 4;
		public const int maxBufferSize = 1024 * 1024 * 50;

		/// <summary>
		/// バッファ
		/// </summary>
		public ByteBufferStream buffer;
		/// <summary>
		/// ストリームの長さ
		/// </summary>
		public int Length;

		/// <summary>
		/// クラスを初期化します
		/// </summary>
		public ImageReceiver()
		{
			buffer = new ByteBufferStream(initBufferSize);
		}

		public bool Receive(System.IO.Stream stream)
		{
			try
			{
				BinaryReader br = new BinaryReader(stream);
				int size = br.ReadInt32();
				return this.Receive(stream, size);
			}
			catch (EndOfStreamException)
			{
				return true;	// ストリーム が途中で途切れていて、得られなかった場合は true, 正常に受信できた場合は false
			}
		}

		/// <summary>
		/// 指定のストリームから、サイズ情報にしたがってクラス内部のバッファにバイナリを受信します
		/// </summary>
		/// <param name="stream">データを受信するストリーム</param>
		/// <param name="size">受信するデータのサイズ</param>
		/// <returns>正しく受信できなかった場合は true, 正しく受信できた場合は false</returns>
		public bool Receive(System.IO.Stream stream, int size)
		{
			// Only sizes from 1 byte up to 50 MiB are accepted.
			if (size > maxBufferSize || size <= 0)
			{
				return true;		// データが明らかにおかしい場合は、受信を行わない
			}

			try
			{
				// Length is updated before reading, so it holds the new size even when the read
				// fails partway.
				Length = size;
				buffer.FastSetLength(0);	// バッファの長さをゼロにする

				if (size > buffer.Capacity)
				{
					// バッファを拡張する

					buffer.Capacity = size;
				}
				else if (size < buffer.Capacity * 0.05) // 送られてきた容量が現在のバッファのサイズの 1/20 未満であれば、
				{
					// Keeps twice the incoming size. For example, with capacity 4096, a size of
					// 100 is below 204.8, so capacity becomes 200.
					buffer.Capacity = size * 2;// バッファを縮小する
				}

				int offset = 0;
				int remain = size;
				buffer.FastSetLength(size);

				byte[] buf = buffer.GetBuffer();

				do
				{
					// Read may return fewer bytes than asked, so the loop continues until all size
					// bytes have arrived.
					int n = stream.Read(buf, offset, remain);
					if (n == 0)
					{
						return true;	// ストリーム が途中で途切れていて、得られなかった場合は true, 正常に受信できた場合は false
					}

					offset += n;
					remain -= n;
				} while (remain > 0);

				return false;
			}
			catch (EndOfStreamException)
			{
				return true;	// ストリーム が途中で途切れていて、得られなかった場合は true, 正常に受信できた場合は false
			}
		}

		/// <summary>
		/// 受信済みのバッファの内容を Image に読み込みます
		/// </summary>
		public Image GetImage()
		{
			try
			{
				// Rewinds the stream so the image decoder starts at the first received byte.
				buffer.Seek(0, System.IO.SeekOrigin.Begin);

				return ImageHelper.LoadImage(buffer);
			}
			catch (ArgumentException)
			{
				return null;
			}
			catch (System.Runtime.InteropServices.ExternalException)
			{
				return null;
			}
		}

		/// <summary>
		/// byte ４つ を, int 32 に変換する
		/// </summary>
		public static int ConvertToInt32(byte[] value)
		{
			// Reads the four bytes as big-endian, unlike BinaryReader.ReadInt32, which is
			// little-endian. For example, {0, 0, 1, 0} gives 256.
			return (value[0] << 24) | ((value[1] << 16)) | (value[2] << 8) | (value[3]);
		}

	}
}
