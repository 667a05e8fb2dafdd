/*
 * Round-trips an image from the server's sending side to the client's receiving side, and checks
 * the four-byte length header that MyMemoryStream writes ahead of its data.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Belrolix.Application.MovieSplitter.Server;
using Xunit;

namespace Belrolix.Application.MovieSplitter.Tests
{
    public class DrawingTests
    {
        /// <summary>ジョブ 12: サーバーの MyMemoryStream に保存したイメージを、クライアントの ByteBufferStream から読み戻す。</summary>
        [Fact]
        public void SavedImageLoadsBackWithSameSizeAndColours()
        {
            MainData.SetImageEncoder(ImageFormat.Png);
            SendImageData sent = new SendImageData(16);
            using (Bitmap image = new Bitmap(5, 3, PixelFormat.Format24bppRgb))
            {
                image.SetPixel(0, 0, Color.Red);
                image.SetPixel(4, 2, Color.Blue);
                sent.SetImage(image);
            }
            MemoryStream wire = new MemoryStream();
            sent.Send(wire);
            wire.Position = 0;

            ImageReceiver receiver = new ImageReceiver();
            // False means the whole image was received.
            Assert.False(receiver.Receive(wire));
            using (Image loaded = receiver.GetImage())
            {
                Bitmap bitmap = (Bitmap)loaded;
                Assert.Equal(new Size(5, 3), bitmap.Size);
                Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), bitmap.GetPixel(4, 2).ToArgb());
                // PNG is lossless, so exact colours are expected; (2, 1) was never set and a new
                // 24-bit bitmap starts black.
                Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(2, 1).ToArgb());
            }
        }

        /// <summary>ジョブ 12: 作ったばかりの MyMemoryStream に書いたデータは、ヘッダの後ろに入る。</summary>
        [Fact]
        public void NewStreamKeepsDataBehindItsHeader()
        {
            MyMemoryStream stream = new MyMemoryStream(16);
            stream.Write(new byte[] { 1, 2, 3, 4, 5 }, 0, 5);
            stream.WriteHeader();
            // Length counts only the five data bytes; the buffer starts with their count, 5, as a
            // little-endian Int32, and the data follows.
            Assert.Equal(5, stream.Length);
            Assert.Equal(new byte[] { 5, 0, 0, 0, 1, 2, 3, 4, 5 }, stream.GetBuffer().Take(9));
        }
    }
}
