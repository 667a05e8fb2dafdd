/*
 * Runs the real client program on its own thread against an in-process SplitterEngine. It checks
 * the image the client's window shows and that the client exits once the engine is disposed. It
 * also feeds ImageReceiver length-prefixed streams directly, to see which inputs it refuses and
 * how its buffer capacity follows the image size.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Belrolix.Application.MovieSplitter.Server;
using Xunit;

namespace Belrolix.Application.MovieSplitter.Tests
{
    public class ClientTests
    {
        /// <summary>ジョブ 11: クライアントはタイルをその大きさで表示し、サーバーが止まると閉じる。</summary>
        [Fact]
        public void ClientShowsTilesAndClosesWhenServerStops()
        {
            MainData.SetImageEncoder(ImageFormat.Jpeg);
            SplitterEngine engine = new SplitterEngine(null);
            // The client's entry point gets the server address as its only argument, so its forms
            // belong to this thread.
            Thread client = new Thread(() => typeof(ClientForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "127.0.0.1" } }));
            try
            {
                ClientPositionChangeControl positions = EngineTests.WatchClients(engine);
                client.Start();
                EngineTests.WaitClients(positions, 1);
                engine.OpenVideo(Ui.Data("quad.gif"));
                engine.StartVideo();

                Form window = null;
                Assert.True(Ui.Pump(() => (window = System.Windows.Forms.Application.OpenForms.OfType<ClientForm>().FirstOrDefault()) != null
                    && window.BackgroundImage != null));
                // The size is read through Invoke because the form lives on the client thread.
                Size shown = (Size)window.Invoke(new Func<Size>(() => window.BackgroundImage.Size));
                // With a single client the window shows a 64 by 64 image, while two clients each
                // get 32 by 32 in EngineTests.
                Assert.Equal(new Size(64, 64), shown);
            }
            finally
            {
                engine.Dispose();
            }
            Assert.True(client.Join(5000), "クライアントが終了しない");
        }

        static MemoryStream Length(int length)
        {
            return new MemoryStream(BitConverter.GetBytes(length));
        }

        [Fact]
        public void ReceiverRefusesBadLengthsAndResizesItsBuffer()
        {
            ImageReceiver receiver = new ImageReceiver();
            // Receive returns true when it refuses or cannot finish: a length of zero, a negative
            // length, one above maxBufferSize, too few bytes for the length, or fewer bytes than
            // stated.
            Assert.True(receiver.Receive(Length(0)));
            Assert.True(receiver.Receive(Length(-1)));
            Assert.True(receiver.Receive(Length(ImageReceiver.maxBufferSize + 1)));
            Assert.True(receiver.Receive(new MemoryStream(new byte[2])));
            Assert.True(receiver.Receive(new MemoryStream(new byte[10]), 20));

            // False means an image was read; a 100-byte image after a 10000-byte one brings
            // capacity down to 200, and a 150-byte one then fits without changing it.
            Assert.False(receiver.Receive(new MemoryStream(new byte[10000]), 10000));
            Assert.Equal(10000, receiver.buffer.Capacity);
            Assert.False(receiver.Receive(new MemoryStream(new byte[100]), 100));
            Assert.Equal(200, receiver.buffer.Capacity);
            Assert.False(receiver.Receive(new MemoryStream(new byte[150]), 150));
            Assert.Equal(200, receiver.buffer.Capacity);
            Assert.Equal(150, receiver.buffer.Length);
        }
    }
}
