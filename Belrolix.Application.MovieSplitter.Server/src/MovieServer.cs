/*
 * Runs the TCP side of the server: it accepts clients, keeps their order, hands out frame bitmaps
 * and queues image sends. Start first resets everything through Stop, then starts a listen thread
 * that polls every 100 ms. Only that thread changes clientList while it runs. Other threads just
 * set flags (ClosedClient, SortClient) or a pending swap from the position control, and the listen
 * thread applies them on its next pass. After each change the public Clients array is replaced by
 * a fresh copy, so readers iterate a stable snapshot.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Net;
using System.Drawing.Imaging;
using System.Drawing;
using System.Windows.Forms;

namespace Belrolix.Application.MovieSplitter.Server
{
	internal class MovieServer : IDisposable
	{

		public TcpListener listener;

		Thread listenThread;
		List<NetworkClient> clientList;

		public int portNumber;

		/// <summary>
		/// Image をスレッドセーフで使える ImageBuffer と考えたい。
		/// フレームごとに吐かれる Image は全部ここからもらう。
		/// </summary>
		BitmapBuffer NonUseBitmap;

		public NetworkClient[] Clients;

		bool isListen;
		volatile bool isClosedCleint;
		volatile bool needIpAddressSort;
		ClientPositionChangeControl cpcc;
		WorkerThread sendThread;
		ScreenChangeEventArgs screenChangeParam;


		public MovieServer()
		{

		}

		public void Start()
		{
			// stop
			Stop();

			// Bitmap buffer
			NonUseBitmap = new BitmapBuffer();

			// listener
			listener = new TcpListener( IPAddress.Any, portNumber );
			listener.Start();
			clientList = new List<NetworkClient>();
			// From here on Clients is non-null, which SetClientPositionChangeControl relies on.
			Clients = clientList.ToArray();

			// listen thread
			listenThread = new Thread( this.listenLoop );
			listenThread.Name = "Network Listen thread";
			listenThread.Priority = ThreadPriority.Lowest;
			listenThread.IsBackground = true;

			// start
			isListen = true;
			listenThread.Start();

			// send thread
			sendThread = new WorkerThread();
		}

		private void listenLoop()
		{
			while ( isListen )
			{
				// Listen
				if ( listener.Pending() )
				{
					// 新しい接続
					TcpClient newClient = listener.AcceptTcpClient();
					newClient.SendBufferSize = MainData.SendBufferSize;
					newClient.NoDelay = true;

					NetworkStream networkStream = newClient.GetStream();
					networkStream.WriteTimeout = MainData.WriteTimeOut;
					clientList.Add( new NetworkClient( newClient, this ) );
					// Setting this flag also runs the removal pass in this same iteration, which
					// drops any client that has already disconnected.
					isClosedCleint = true;
					ChangeClientCount();
				}
				if ( needIpAddressSort )
				{
					needIpAddressSort = false;
					clientList.Sort();
					Clients = clientList.ToArray();
				}

				// 閉じたやつ削除
				if ( isClosedCleint )
				{
					isClosedCleint = false;
					bool remove = false;
					int i = 0;
					while ( i < clientList.Count )
					{
						if ( !clientList[i].Connected )
						{
							// i stays put after a removal because RemoveAt shifts the next client
							// into slot i. With [open, closed, closed, open], slot 1 is removed
							// twice and two clients remain.
							RemoveClient( i );
							remove = true;
						}
						else
						{
							i++;
						}
					}
					if ( remove )
					{
						ChangeClientCount();
					}
				}

				// サーバー順変更命令があればする
				{
					// The request is read once and cleared, so each swap is applied at most once.
					// Both indices are checked because the list may have shrunk since the buttons
					// were drawn. Example: A=0 and B=2 with three clients swaps the first and
					// third clients.
					ScreenChangeEventArgs scea = this.screenChangeParam;
					this.screenChangeParam = null;

					if ( scea != null )
					{
						if ( scea.A < clientList.Count && scea.B < clientList.Count )
						{
							NetworkClient temp = clientList[scea.A];
							clientList[scea.A] = clientList[scea.B];
							clientList[scea.B] = temp;
							Clients = clientList.ToArray();
						}
					}
				}

				// Stop's Join waits for the loop to notice isListen, which can take up to this
				// sleep plus one pass.
				Thread.Sleep( 100 );
			}

		}

		public void ClosedClient()
		{
			isClosedCleint = true;
		}

		public void SortClient()
		{
			needIpAddressSort = true;
		}

		void RemoveClient( int client )
		{
			clientList.RemoveAt( client );
		}

		public void Stop()
		{
			isListen = false;

			if ( listenThread != null )
			{
				listenThread.Join();
				listenThread = null;
			}

			if ( listener != null )
			{
				listener.Stop();
				listener = null;
			}

			// send thread をやめる
			if ( sendThread != null )
			{
				sendThread.Dispose();
				sendThread = null;
			}

			if ( Clients != null )
			{
				// Clients is set to null before the clients are disposed. clientList itself is
				// only walked after the listen thread has stopped changing it.
				Clients = null;

				for ( int i = 0; i < clientList.Count; i++ )
				{
					byte[] cmdbuf = new byte[8];
					// Each connected client is sent eight zero bytes and then disposed. I/O and
					// disposed errors are swallowed so that one dead connection doesn't stop the
					// rest from being disposed.
					using ( NetworkClient client = clientList[i] )
					{
						try
						{
							if ( client.Connected )
								client.GetStream().Write( cmdbuf, 0, cmdbuf.Length );
						}
						catch ( System.IO.IOException )
						{ }
						catch ( ObjectDisposedException )
						{ }
					}
				}
			}

			// The pool is disposed but the field keeps its reference; Start replaces it with a new
			// pool.
			if ( NonUseBitmap != null )
				NonUseBitmap.Dispose();
		}

		public void Dispose()
		{
			Stop();
		}

		void ChangeClientCount()
		{
			this.Clients = clientList.ToArray();
			if ( cpcc != null )
			{
				cpcc.ClientCountChangeInvoke( Clients.Length );
			}
		}

		void cpcc_ChangeScreenIndex( object sender, EventArgs e )
		{
			screenChangeParam = (ScreenChangeEventArgs)e;
		}

		public void SetClientPositionChangeControl( ClientPositionChangeControl c )
		{
			cpcc = c;
			cpcc.ChangeScreenIndex += new EventHandler( cpcc_ChangeScreenIndex );
			// Requires Start to have run, since Clients is null before that. The control receives
			// the current client count right away.
			cpcc.ClientCountChangeInvoke( Clients.Length );
		}


		/// <summary>
		/// バッファから Bitmap を取得します。
		/// </summary>
		/// <param name="width">希望する幅。</param>
		/// <param name="height">希望する高さ。</param>
		/// <param name="pixelFormat">希望するピクセルフォーマット。</param>
		/// <returns>だいたい希望のサイズの Bitmap</returns>
		public Bitmap GetBitmap( int width, int height, PixelFormat pixelFormat )
		{
			return NonUseBitmap.GetBuffer( width, height, pixelFormat );
		}

		/// <summary>
		/// 取得した Bitmap を開放します。
		/// </summary>
		/// <param name="bitmap">開放したいインスタンス</param>
		public void ReleseBitmap( Bitmap bitmap )
		{
			NonUseBitmap.ReleaseBuffer( bitmap );
		}

		public void EnqueueSendImage( ParameterizedThreadStart method, Image image )
		{
			// sendThread exists only between Start and Stop.
			sendThread.EnqueueWork( method, image );
		}


		/// <summary>
		/// sqrt( n ) を返します。
		/// </summary>
		/// <param name="n">個数</param>
		/// <returns>自乗して n 以上かつ最小の値</returns>
		public static int GetDivCount( int n )
		{
			// Example: n = 5 gives ceil(2.24) = 3, and n = 4 gives 2. This is the same column
			// count that ClientPositionChangeControl uses for its grid.
			return (int)Math.Ceiling( Math.Sqrt( n ) );
		}
	}
}
