/*
 * Drives the server's Form1 through ServerWindow as a user would: clicking buttons, editing the
 * playlist and choosing the image format. It then checks the log text, the state of the controls
 * and the tiles that TileClient sockets receive. The tests run on the form's own thread, so the
 * form handles events only while Ui.Pump or Ui.Wait runs, and a plain Thread.Sleep holds all of
 * its event handling back.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Belrolix.Application.MovieSplitter.Server;
using Xunit;

namespace Belrolix.Application.MovieSplitter.Tests
{
    public class ServerFormTests
    {
        static readonly string Quad = Ui.Data("quad.gif");
        static readonly string Long = Ui.Data("long.gif");

        static ListView List(ServerWindow server)
        {
            return server.Form.videoFileListControl.Controls.OfType<ListView>().Single();
        }

        static Button ListButton(ServerWindow server, string text)
        {
            return server.Form.videoFileListControl.Controls.OfType<Button>().Single(b => b.Text == text);
        }

        /// <summary>リストの項目をダブルクリックしたときと同じく、項目を選んで ItemActivate を起こします。</summary>
        static void Activate(ServerWindow server, int index)
        {
            ListView list = List(server);
            list.Items[index].Selected = true;
            // OnItemActivate is protected, so reflection calls it to raise ItemActivate for the
            // selected item.
            typeof(ListView).GetMethod("OnItemActivate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { EventArgs.Empty });
        }

        static int Loads(ServerWindow server, string file)
        {
            // Counts load-success lines by bare file name, so the same name in two folders counts
            // together.
            return Regex.Matches(server.Log, "「" + Path.GetFileName(file) + "」動画の読み込みに成功").Count;
        }

        static bool HasBlue(Bitmap tile)
        {
            for (int y = 0; y < tile.Height; y++)
                for (int x = 0; x < tile.Width; x++)
                    if (tile.GetPixel(x, y).B > 150)
                        return true;
            return false;
        }

        /// <summary>届いているデータを読み捨て、その後しばらく何も届かないことを確かめます。</summary>
        static void AssertNoMoreTiles(TileClient client)
        {
            // The first wait lets tiles already on their way arrive before the socket is drained.
            Ui.Wait(300);
            while (client.HasData)
                client.Read(new byte[65536]);
            // Then 500 ms with no new data shows sending has stopped.
            Ui.Wait(500);
            Assert.False(client.HasData);
        }

        /// <summary>二つのクライアントを順に接続し、quad.gif を PNG で再生します。</summary>
        static TileClient[] PlayQuadToTwo(ServerWindow server, string firstAddress = "127.0.0.1", string secondAddress = "127.0.0.1")
        {
            // The first client connected takes the first tile position, the one that is red in
            // quad.gif.
            TileClient[] clients = { server.Connect(firstAddress), server.Connect(secondAddress) };
            server.SelectFormat(ImageFormat.Png);
            server.Play(Quad);
            return clients;
        }

        /// <summary>ジョブ 1: 開始してアドレスをログに出す。二つ目のサーバーはログ以外使えない。</summary>
        [Fact]
        public void StartLogsAddressesAndSecondServerIsLeftWithLogOnly()
        {
            using (ServerWindow server = new ServerWindow())
            {
                Assert.Contains("サーバーを開始しました。", server.Log);
                Assert.Contains("IPアドレス:", server.Log);

                // A second Form1 on the same port cannot start its server.
                Form1 second = new Form1();
                second.Show();
                Assert.Contains("ERRER:サーバーを開始できませんでした。", second.textBoxLog.Text);
                Assert.Contains("ERRER:多重起動の可能性があります。", second.textBoxLog.Text);
                Assert.True(second.textBoxLog.Enabled);
                Assert.False(second.buttonPlay.Enabled);
                Assert.False(second.videoFileListControl.Enabled);
                second.Close();
                second.Dispose();
            }
        }

        /// <summary>ジョブ 2: 追加 (無いファイルは飛ばす)、削除、全削除。リストは閉じると保存され、次の起動で戻る。</summary>
        [Fact]
        public void PlaylistEditsAreSavedAndLoadedAtNextStart()
        {
            using (ServerWindow server = new ServerWindow())
            {
                Assert.Empty(server.Form.videoFileListControl.GetPathList());
                // Worked: [Quad, missing, Long, Quad] is added as [Quad, Long, Quad], since the
                // missing file is skipped and duplicates are kept; deleting the selected first
                // item leaves [Long, Quad].
                server.Form.videoFileListControl.AppendFile(new[] { Quad, Ui.Data("missing.gif"), Long, Quad });
                List(server).Items[0].Selected = true;
                ListButton(server, "削除").PerformClick();
                Assert.Equal(new[] { Long, Quad }, server.Form.videoFileListControl.GetPathList());
            }
            // keepSettings keeps the file written when the first window closed, so the list comes
            // back.
            using (ServerWindow server = new ServerWindow(keepSettings: true))
            {
                Assert.Equal(new[] { Long, Quad }, server.Form.videoFileListControl.GetPathList());
                ListButton(server, "全削除").PerformClick();
                Assert.Empty(server.Form.videoFileListControl.GetPathList());
            }
        }

        /// <summary>ジョブ 3: 終わると次の項目を一度だけ進めて再生し、最後の次は先頭に戻る。</summary>
        [Fact]
        public void PlaylistAdvancesOncePerEndingAndWraps()
        {
            using (ServerWindow server = new ServerWindow())
            {
                TileClient client = server.Connect();
                server.SelectFormat(ImageFormat.Png);
                server.Form.videoFileListControl.AppendFile(new[] { Quad, Long });
                // Activating item 0 plays quad.gif, whose first tile is red.
                Activate(server, 0);
                client.WaitColor(Color.Red);

                // quad.gif は最後の 0.25 秒に何フレームもあるが、終了の通知は一度だけ。
                // その間 UI スレッドを止めておき、通知をすべてためる
                Thread.Sleep(600);
                // If each stored end notice advanced the list, the load of Long would be followed
                // by another load of Quad, so after the pause Quad must still show one load.
                Assert.True(Ui.Pump(() => Loads(server, Long) == 1));
                Ui.Wait(500);
                Assert.Equal(1, Loads(server, Quad));
                client.WaitColor(Color.Magenta);

                // Long then plays, and when it ends the list wraps back to Quad for a second load
                // while Long stays at one.
                Assert.True(Ui.Pump(() => Loads(server, Quad) == 2));
                Assert.Equal(1, Loads(server, Long));
            }
        }

        /// <summary>ジョブ 3: 開けないファイルはログに出し、リストで赤く示す。</summary>
        [Fact]
        public void FileThatCannotBeOpenedIsLoggedAndShownRed()
        {
            string path = Path.Combine(Path.GetTempPath(), "broken.gif");
            File.WriteAllText(path, "no image");
            using (ServerWindow server = new ServerWindow())
            {
                server.Form.videoFileListControl.AppendFile(new[] { path });
                Activate(server, 0);
                Assert.Contains("対応していない形式です", server.Log);
                // The error is logged and the colour set within the Activate call itself, with no
                // pumping in between.
                Assert.Equal(Color.Red, List(server).Items[0].ForeColor);
            }
            File.Delete(path);
        }

        /// <summary>ジョブ 4: 再生は次の項目を開く (空なら記録だけ)。一時停止と停止で止まり、再生で再開する。</summary>
        [Fact]
        public void PlayPauseAndStopButtons()
        {
            using (ServerWindow server = new ServerWindow())
            {
                TileClient client = server.Connect();
                server.Form.buttonPlay.PerformClick();
                Assert.Contains("再生するファイルがありません。", server.Log);

                server.Play(Quad);
                client.ReadTile();
                server.Form.buttonPause.PerformClick();
                AssertNoMoreTiles(client);
                server.Form.buttonPlay.PerformClick();
                client.ReadTile();
                server.Form.buttonStop.PerformClick();
                AssertNoMoreTiles(client);
                server.Form.buttonPlay.PerformClick();
                client.ReadTile();
                // Quad is loaded once across all three plays, so resuming after pause or stop
                // opens no file again.
                Assert.Equal(1, Loads(server, Quad));
            }
        }

        /// <summary>ジョブ 5: 画面キャプチャは、クライアントが一つなら画面全体を送る。</summary>
        [Fact]
        public void ScreenCaptureSendsWholeScreenToSingleClient()
        {
            using (ServerWindow server = new ServerWindow())
            {
                TileClient client = server.Connect();
                server.Form.buttonScreenCapture.PerformClick();
                using (Bitmap image = client.WaitTile(t => true))
                    Assert.Equal(Screen.PrimaryScreen.Bounds.Size, image.Size);
            }
        }

        /// <summary>ジョブ 6: チェックボックスで、各タイルにクライアント番号を描く。</summary>
        [Fact]
        public void NumberCheckBoxPaintsClientIndexOnTiles()
        {
            using (ServerWindow server = new ServerWindow())
            {
                TileClient[] clients = PlayQuadToTwo(server);
                using (Bitmap tile = clients[0].WaitTile(t => true))
                    Assert.False(HasBlue(tile));

                server.Form.checkBoxNumber.Checked = true;
                clients[0].WaitTile(HasBlue).Dispose();
                clients[1].WaitTile(HasBlue).Dispose();
            }
        }

        /// <summary>ジョブ 7: 位置のボタンを二つ押すと、その二つのクライアントのタイルが入れ替わる。</summary>
        [Fact]
        public void TwoPositionButtonsSwapClientTiles()
        {
            using (ServerWindow server = new ServerWindow())
            {
                TileClient[] clients = PlayQuadToTwo(server);
                clients[0].WaitColor(Color.Red);

                // Sorted by caption; clicking the first two buttons swaps the clients at those
                // positions.
                Button[] buttons = server.Form.clientPositionChangeControl.Controls.OfType<Button>().OrderBy(b => b.Text).ToArray();
                buttons[0].PerformClick();
                buttons[1].PerformClick();
                clients[0].WaitColor(Color.Lime);
                clients[1].WaitColor(Color.Red);
            }
        }

        /// <summary>ジョブ 8: 並べ替えボタンで、クライアントは IP アドレスの昇順になる。</summary>
        [Fact]
        public void SortButtonOrdersClientsByAscendingAddress()
        {
            using (ServerWindow server = new ServerWindow())
            {
                TileClient[] clients = PlayQuadToTwo(server, "127.0.0.3", "127.0.0.2");
                clients[0].WaitColor(Color.Red);

                server.Form.buttonSort.PerformClick();
                clients[1].WaitColor(Color.Red);
                clients[0].WaitColor(Color.Lime);
            }
        }

        /// <summary>ジョブ 9: 送信形式は JPEG から始まり、選んだ形式で送られる。</summary>
        [Fact]
        public void ChosenImageFormatIsUsedForTiles()
        {
            // The encoder is set to PNG beforehand, so a JPEG first tile shows the window starts
            // at JPEG whatever was set before.
            MainData.SetImageEncoder(ImageFormat.Png);
            using (ServerWindow server = new ServerWindow())
            {
                TileClient client = server.Connect();
                server.Play(Quad);
                byte[] tile = client.ReadTile();
                // FF D8 starts every JPEG file.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, tile.Take(2));

                server.SelectFormat(ImageFormat.Png);
                // Tiles encoded before the change may still arrive, so tiles are read until one
                // has 'P' at index 1, as the PNG signature 89 50 4E 47 does.
                Assert.True(Ui.Pump(() => client.ReadTile()[1] == (byte)'P'));
            }
        }

        /// <summary>ジョブ 10: 閉じると設定を保存し、各クライアントに 8 バイトの 0 を送って切る。</summary>
        [Fact]
        public void ClosingSavesSettingsAndSendsClientsTheStop()
        {
            TileClient client;
            using (ServerWindow server = new ServerWindow())
            {
                client = server.Connect();
                server.Form.videoFileListControl.AppendFile(Quad);
                server.Form.Close();
                // Clearing the list keeps ServerWindow.Dispose from closing the client, so the
                // test can still read what the server sent.
                server.Clients.Clear();
            }
            using (client)
            {
                Assert.Equal(new byte[8], client.ReadBytes(8));
                // Read returning 0 means the server closed the connection after sending the stop.
                Assert.Equal(0, client.Read(new byte[1]));
            }
            // The playlist was written to the settings file when the form closed.
            Assert.Equal(new[] { Quad }, MainData.LoadSettings().VideoPathList);
        }
    }
}
