using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Belrolix.Application.MovieSplitter.Server;
using Xunit;

namespace Belrolix.Application.MovieSplitter.Tests
{
    public class EngineTests
    {
        /// <summary>接続中のクライアント数を、プログラムと同じくボタンの並びで待ちます。</summary>
        internal static ClientPositionChangeControl WatchClients(SplitterEngine engine)
        {
            ClientPositionChangeControl positions = new ClientPositionChangeControl();
            positions.CreateControl();
            engine.SetClientPositionChangeControl(positions);
            return positions;
        }

        internal static void WaitClients(Control positions, int count)
        {
            Assert.True(Ui.Pump(() => positions.Controls.OfType<Button>().Count() == count), "クライアントが接続されない");
        }

        /// <summary>ジョブ 3 (エンジン): 4 色の GIF を再生すると、各クライアントに自分の位置のタイルが届く。</summary>
        [Fact]
        public void PlayedVideoSendsEachClientTheTileOfItsGridPosition()
        {
            MainData.SetImageEncoder(ImageFormat.Png);
            SplitterEngine engine = new SplitterEngine(null);
            using (TileClient first = new TileClient())
            using (TileClient second = new TileClient())
            {
                WaitClients(WatchClients(engine), 2);
                engine.OpenVideo(Ui.Data("quad.gif"));
                engine.StartVideo();

                using (Bitmap tile = first.WaitTile(t => true))
                {
                    Assert.Equal(new Size(32, 32), tile.Size);
                    Assert.True(Ui.IsNear(tile.GetPixel(16, 16), Color.Red));
                }
                second.WaitColor(Color.Lime);
                engine.Dispose();
            }
        }

        [Fact]
        public void FileThatIsNoImageCannotBeOpened()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "no image");
            using (SplitterEngine engine = new SplitterEngine(null))
            {
                Assert.Throws<DirectShowConnectException>(() => engine.OpenVideo(path));
                Assert.False(engine.IsOpenedVideo);
            }
            File.Delete(path);
        }
    }
}
