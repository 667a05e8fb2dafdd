/*
 * Shows one square button per connected client in a near-square grid, and lets the user swap two
 * positions with two clicks. The first click highlights a button. A second click on a different
 * button raises ChangeScreenIndex with the two indices, while a second click on the same button
 * cancels. ClientCountChangeInvoke can be called from any thread: it queues work to the thread
 * pool, and that work rebuilds the buttons on the UI thread through Invoke.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Belrolix.Application.MovieSplitter.Server
{
	/// <summary>
	/// クライアントの画面位置を変更するために表示するボタンの並んだやつ。
	/// </summary>
	public class ClientPositionChangeControl : UserControl
	{

		const int ButtonNotSelected = -1;

		Button[] buttons;
		int select;
		public event EventHandler ChangeScreenIndex;

		private System.ComponentModel.IContainer components = null;


		public ClientPositionChangeControl()
		{
			InitializeComponent();
		}

		void setButton(int count)
		{
			this.SuspendLayout();
			this.Controls.Clear();
			if ( buttons != null )
			{
				for ( int k = 0; k < buttons.Length; k++ )
					buttons[k].Dispose();
			}
			buttons = new Button[count];
			if ( count == 0 )
			{
				// ボタンが無い

				Label label = new Label();
				this.Controls.Add( label );
				label.Location = new Point( 10, 10 );
				label.Size = new Size( 300, 30 );
				label.Text = "現在接続中のクライアントはありません";
				label.ForeColor = Color.Red;
			}
			else
			{
				// ボタン作成

				int divCount = (int)Math.Ceiling( Math.Sqrt( count ) );
				int ButtonSize = 40;
				for ( int i = 0; i < buttons.Length; i++ )
				{
					Button b = new Button();
					buttons[i] = b;

					// The grid has ceil(sqrt(count)) columns. For 5 clients that is 3, so button 4
					// sits at column 1, row 1, at (40, 40).
					int column = i % divCount;
					int row = i / divCount;

					b.Size = new Size( ButtonSize, ButtonSize );
					b.Location = new Point( column * ButtonSize, row * ButtonSize );
					// The button text doubles as the index that b_Click parses back.
					b.Text = i.ToString();
					b.BackColor = Color.White;
					b.Click += new EventHandler( b_Click );
					this.Controls.Add( b );
				}
			}

			// リセット

			select = ButtonNotSelected;
			this.ResumeLayout( false );
		}

		void b_Click( object sender, EventArgs e )
		{
			Button b = (Button)sender;
			int nb = int.Parse( b.Text );
			if ( select != ButtonNotSelected )
			{
				if ( select != nb )
				{
					if ( ChangeScreenIndex != null )
					{
						ChangeScreenIndex( this, new ScreenChangeEventArgs( select, nb ) );
					}
				}

				// Clearing the old highlight here covers both outcomes: a swap request, or a
				// cancel made by clicking the same button again.
				buttons[select].BackColor = Color.White;
				select = ButtonNotSelected;
			}
			else
			{
				select = nb;
				b.BackColor = Color.Aqua;
			}
		}


		delegate void myDelegate( int count );

		public void ClientCountChangeInvoke( int i )
		{
			System.Threading.ThreadPool.QueueUserWorkItem( new System.Threading.WaitCallback( setButtonQueue ), i );
		}

		void setButtonQueue( object i )
		{
			myDelegate md = new myDelegate( setButton );
			// Invoke blocks this pool thread until setButton has run on the UI thread, so the
			// thread that called ClientCountChangeInvoke never waits on the UI.
			this.Invoke( md, new object[] { i } );
		}

		protected override void Dispose( bool disposing )
		{
			if ( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.AutoScaleDimensions = new SizeF( 6F, 12F );
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Name = "ClientPositionChangeControl";
			this.Size = new Size( 306, 290 );
			this.ResumeLayout( false );
		}

	}

	public class ScreenChangeEventArgs : EventArgs
	{
		public readonly int A;
		public readonly int B;

		public ScreenChangeEventArgs( int a, int b )
		{
			A = a;
			B = b;
		}

	}


}
