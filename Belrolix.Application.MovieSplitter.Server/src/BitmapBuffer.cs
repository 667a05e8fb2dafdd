/*
 * Pools reusable Bitmap objects for frame images, and holds one encoded frame ready to write to a
 * stream. BitmapBuffer hands out bitmaps from GetBuffer and takes them back in ReleaseBuffer. A
 * single queue serves as both the store and the lock. After Dispose, any bitmap handed back is
 * disposed instead of pooled. SendImageData is filled by SetImage, which encodes an image into its
 * stream, and Send then writes that stream out, so SetImage must run before each Send.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Threading;

namespace Belrolix.Application.MovieSplitter.Server
{
	/// <summary>
	/// Bitmap オブジェクトを管理したい。
	/// </summary>
	internal sealed class BitmapBuffer : IDisposable
	{
		/// <summary>
		/// スレッドセーフな Bitmap のバッファです。
		/// </summary>
		Queue<Bitmap> bufferQueue;

		int bufferAllCount;

		/// <summary>
		/// 空のバッファプールを作成します。
		/// </summary>
		public BitmapBuffer()
		{
			bufferAllCount = 0;
			bufferQueue = new Queue<Bitmap>();
		}


		/// <summary>
		/// だいたい希望のサイズでバッファを取得します。
		/// バッファプールに該当するバッファがなければ、新しいインスタンスを作成します。
		/// </summary>
		/// <param name="width">希望する幅。</param>
		/// <param name="height">希望する高さ。</param>
		/// <param name="pixelFormat">希望するピクセルフォーマット。</param>
		/// <returns>だいたい希望のサイズのバッファ</returns>
		public Bitmap GetBuffer( int width, int height, PixelFormat pixelFormat )
		{
			Bitmap bitmap;

			lock ( bufferQueue )
			{
				while ( bufferQueue.Count != 0 )
				{
					bitmap = bufferQueue.Dequeue();
					// Only an exact match on width, height and pixel format is reused, and a match
					// ends the search with the rest left queued. Example: the queue holds 640x480
					// then 320x240, and 320x240 is requested; the 640x480 one is disposed and the
					// 320x240 one is returned.
					if ( bitmap.Width == width && bitmap.Height == height && bitmap.PixelFormat == pixelFormat )
						return bitmap;

					// あてはまらない
					bitmap.Dispose();
					bufferAllCount--;
					
				}
				bufferAllCount++;
			}

			// Reached when the queue is empty or held no match. The caller owns the new bitmap
			// until it passes it to ReleaseBuffer.
			return new Bitmap( width, height, pixelFormat );
		}

		/// <summary>
		/// バッファを開放します。
		/// </summary>
		/// <param name="value"></param>
		public void ReleaseBuffer( Bitmap value )
		{
			// Dispose の後に返されたバッファは、プールに戻さず破棄します。
			Queue<Bitmap> queue = bufferQueue;
			if ( queue != null )
			{
				lock ( queue )
				{
					// Checked again under the lock because Dispose sets the field to null while
					// holding the same lock. A bitmap that arrives after that falls through and is
					// disposed below.
					if ( bufferQueue != null )
					{
						queue.Enqueue( value );
						return;
					}
				}
			}
			value.Dispose();
		}

		/// <summary>
		/// 破棄する。
		/// この処理では、バッファプールに残っているバッファのみ破棄します。
		/// </summary>
		public void Dispose()
		{
			// Sleep し呼び出し元が ReleaseBuffer を呼び出す時間を作る。
			Thread.Sleep( 1 );

			if ( bufferQueue == null )
				return;

			lock ( bufferQueue )
			{
				while ( bufferQueue.Count != 0 )
				{
					bufferQueue.Dequeue().Dispose();
				}
				// Setting the field to null is what makes later ReleaseBuffer calls dispose their
				// bitmap instead of queueing it.
				bufferQueue = null;
			}
		}
	}

	internal class SendImageData
	{
		public const int initBufferSize = 4096;

		public MyMemoryStream buffer;
		public int Length;

		public SendImageData()
			: this( initBufferSize )
		{
		}

		public SendImageData( int size )
		{
			this.buffer = new MyMemoryStream( size );
		}

		public void SetImage( Image image )
		{
			// Rewinding and truncating lets each frame reuse the same stream, so the bytes of a
			// longer earlier frame don't trail the new one.
			buffer.Seek( 0, System.IO.SeekOrigin.Begin );
			buffer.FastSetLength( 0 );

			Belrolix.Etc.Drawing.ImageHelper.Save( image, buffer, MainData.SendImageCodec );

			// Send adds MyMemoryStream.HeadSize to this count to get the number of bytes it
			// writes.
			Length = (int)buffer.Length;
		}

		public void Send( System.IO.Stream stream )
		{
			buffer.WriteHeader();
			// The header bytes written by WriteHeader are sent ahead of the encoded image.
			stream.Write( buffer.GetBuffer(), 0, Length + MyMemoryStream.HeadSize );
			stream.Flush();
		}
	}
}
