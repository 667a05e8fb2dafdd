/*
 * Connects to the host named by the first argument on a fixed port, shows a message box if the
 * socket connection fails, and otherwise runs ClientForm over the connection's stream until the
 * window closes, then disposes the client.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;

namespace Belrolix.Application.MovieSplitter
{
	static class Program
	{
		/// <summary>サーバーのポート番号</summary>
		const int PortNumber = 49253;

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。引数は接続するサーバーのホストです。
		/// </summary>
		[STAThread]
		static void Main( string[] args )
		{
			TcpClient client;
			try
			{
				client = new TcpClient( args[0], PortNumber );
			}
			catch ( SocketException ex )
			{
				MessageBox.Show( args[0] + " に接続できませんでした。" + Environment.NewLine + ex.Message, "MovieSplitter" );
				return;
			}
			System.Windows.Forms.Application.EnableVisualStyles();
			using ( client )
			{
				System.Windows.Forms.Application.Run( new ClientForm( client.GetStream() ) );
			}
		}
	}
}
