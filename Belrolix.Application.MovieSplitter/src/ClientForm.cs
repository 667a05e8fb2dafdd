/*
 * Shows each image received from the server as the form's stretched background: a background
 * thread started on load reads the stream with ImageReceiver and hands every image to the UI
 * thread, which swaps it in and disposes the previous one. When receiving ends or the connection
 * fails, the thread asks the form to close.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Belrolix.Application.MovieSplitter
{
	/// <summary>
	/// サーバーから受け取ったイメージを、ウィンドウいっぱいに表示するウィンドウです。
	/// </summary>
	class ClientForm : Form
	{
		readonly Stream stream;
		readonly ImageReceiver receiver = new ImageReceiver();

		public ClientForm( Stream stream )
		{
			this.stream = stream;
			this.Text = "MovieSplitter";
			this.BackColor = Color.Black;
			this.BackgroundImageLayout = ImageLayout.Stretch;
			this.DoubleBuffered = true;
		}

		protected override void OnLoad( EventArgs e )
		{
			base.OnLoad( e );
			Thread thread = new Thread( ReceiveLoop );
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// イメージを受信し続けます。サーバーが停止するか接続が切れたら、ウィンドウを閉じます。
		/// </summary>
		void ReceiveLoop()
		{
			try
			{
				try
				{
					// Receive returning true ends the loop; a null image is skipped.
					while ( !receiver.Receive( stream ) )
					{
						Image image = receiver.GetImage();
						if ( image != null )
							this.Invoke( new Action<Image>( ShowImage ), image );
					}
				}
				catch ( IOException )
				{
					// 接続が切れた
				}
				this.BeginInvoke( new MethodInvoker( Close ) );
			}
			catch ( InvalidOperationException )
			{
				// ウィンドウが先に閉じられた (ObjectDisposedException を含む)
			}
		}

		void ShowImage( Image image )
		{
			Image old = this.BackgroundImage;
			this.BackgroundImage = image;
			if ( old != null )
				old.Dispose();
		}
	}
}
