/*
 * Runs the server's main window: it builds a SplitterEngine that logs through AppendLog and draws
 * into panelVideo, loads the saved video list into videoFileListControl, and passes the buttons,
 * check box and format combo box on to the engine. A file change in the list, the play button or
 * the engine's end-of-video event opens a file with OpenAndPlay, which marks a file that fails to
 * open in the list. Closing the form stores the list back into MainData and disposes the engine.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Belrolix.Application.MovieSplitter.Server
{
	/// <summary>
	/// サーバーのメインウィンドウです。
	/// </summary>
	public class Form1 : Form
	{
		SplitterEngine engine;
		MainData mainData;

		internal VideoFileListControl videoFileListControl;
		internal ClientPositionChangeControl clientPositionChangeControl;
		internal Panel panelVideo;
		internal Button buttonPlay;
		internal Button buttonPause;
		internal Button buttonStop;
		internal Button buttonScreenCapture;
		internal Button buttonSort;
		internal CheckBox checkBoxNumber;
		internal Label labelImageFormat;
		internal ComboBox comboBoxImageFormat;
		internal TextBox textBoxLog;

		public Form1()
		{
			InitializeComponent();

			// Setting SelectedIndex afterwards raises SelectedIndexChanged, whose handler
			// InitializeComponent already attached, so MainData.SetImageEncoder runs here; an
			// empty format list makes that index assignment throw ArgumentOutOfRangeException.
			foreach ( ImageFormat format in MainData.SendImageFormatList )
				this.comboBoxImageFormat.Items.Add( format );
			// 送信の前にエンコーダを決める (先頭の JPEG)
			this.comboBoxImageFormat.SelectedIndex = 0;

			engine = new SplitterEngine( new MessageDelegate( AppendLog ) );
			engine.SetVideoViewControl( this.panelVideo );
			engine.VideoEndingEvent += new EventHandler( engine_VideoEndingEvent );

			try
			{
				// Only a missing settings file falls back to defaults; any other exception from
				// LoadSettings leaves the constructor.
				mainData = MainData.LoadSettings();
			}
			catch ( FileNotFoundException )
			{
				// 初回起動
				mainData = new MainData();
			}
			this.videoFileListControl.AppendFile( mainData.VideoPathList );

			// Only the form's direct children are toggled, and the log box stays enabled so logged
			// messages can still be read.
			if ( !engine.IsServerStarted )
			{
				// サーバーが無いので、ログ以外は使えない
				foreach ( Control control in this.Controls )
					control.Enabled = ( control == this.textBoxLog );
			}
		}

		protected override void OnLoad( EventArgs e )
		{
			base.OnLoad( e );
			// ボタンの作り直しは Invoke を通るため、ハンドルができてから渡す
			if ( engine.IsServerStarted )
				engine.SetClientPositionChangeControl( this.clientPositionChangeControl );
		}

		protected override void OnFormClosing( FormClosingEventArgs e )
		{
			base.OnFormClosing( e );
			mainData.VideoPathList = this.videoFileListControl.GetPathList();
			mainData.SaveSettings();
			engine.VideoEndingEvent -= new EventHandler( engine_VideoEndingEvent );
			engine.Dispose();
		}

		void AppendLog( string s )
		{
			if ( this.textBoxLog.InvokeRequired )
			{
				// Invoke blocks the calling thread until the UI thread has appended the line, so
				// lines from one thread keep their order.
				this.textBoxLog.Invoke( new MessageDelegate( AppendLog ), s );
				return;
			}
			this.textBoxLog.AppendText( s + Environment.NewLine );
		}

		/// <summary>
		/// ファイルを開いて再生します。開けないファイルはリストに赤で示します。
		/// </summary>
		void OpenAndPlay( FilePathAndName file )
		{
			try
			{
				engine.OpenVideo( file.FilePath );
			}
			catch ( DirectShowConnectException ex )
			{
				AppendLog( ex.Message );
				file.FileCanOpen = false;
				this.videoFileListControl.UpdateListView();
				return;
			}
			if ( engine.IsOpenedVideo )
				engine.StartVideo();
		}

		void videoFileListControl_FileChangedEvent( object sender, EventArgs e )
		{
			OpenAndPlay( this.videoFileListControl.CurrentFile );
		}

		void engine_VideoEndingEvent( object sender, EventArgs e )
		{
			// BeginInvoke queues PlayNextFile on the UI thread and returns at once, so the raiser
			// of the event does not wait while the next file opens.
			this.BeginInvoke( new MethodInvoker( PlayNextFile ) );
		}

		void PlayNextFile()
		{
			// A null result leaves playback stopped; the list is refreshed in both cases.
			FilePathAndName file = this.videoFileListControl.GetNextFile();
			if ( file != null )
				OpenAndPlay( file );
			this.videoFileListControl.UpdateListView();
		}

		void buttonPlay_Click( object sender, EventArgs e )
		{
			// With no open video, Play opens the next file from the list instead of resuming the
			// current one.
			if ( !engine.IsOpenedVideo )
			{
				FilePathAndName file = this.videoFileListControl.GetNextFile();
				if ( file == null )
				{
					AppendLog( "再生するファイルがありません。" );
					return;
				}
				OpenAndPlay( file );
				this.videoFileListControl.UpdateListView();
				return;
			}
			engine.StartVideo();
		}

		void buttonPause_Click( object sender, EventArgs e )
		{
			engine.Pause();
		}

		void buttonStop_Click( object sender, EventArgs e )
		{
			engine.Stop();
		}

		void buttonScreenCapture_Click( object sender, EventArgs e )
		{
			engine.SetScreenCapureRect( Screen.PrimaryScreen.Bounds );
			engine.StartScreenCapture();
		}

		void buttonSort_Click( object sender, EventArgs e )
		{
			engine.SortClient();
		}

		void checkBoxNumber_CheckedChanged( object sender, EventArgs e )
		{
			engine.NeedPaintNumber = this.checkBoxNumber.Checked;
		}

		void comboBoxImageFormat_SelectedIndexChanged( object sender, EventArgs e )
		{
			MainData.SetImageEncoder( (ImageFormat)this.comboBoxImageFormat.SelectedItem );
		}

		private void InitializeComponent()
		{
			this.videoFileListControl = new VideoFileListControl();
			this.clientPositionChangeControl = new ClientPositionChangeControl();
			this.panelVideo = new Panel();
			this.buttonPlay = new Button();
			this.buttonPause = new Button();
			this.buttonStop = new Button();
			this.buttonScreenCapture = new Button();
			this.buttonSort = new Button();
			this.checkBoxNumber = new CheckBox();
			this.labelImageFormat = new Label();
			this.comboBoxImageFormat = new ComboBox();
			this.textBoxLog = new TextBox();
			this.SuspendLayout();
			// 
			// videoFileListControl
			// 
			this.videoFileListControl.Location = new Point( 12, 12 );
			this.videoFileListControl.Name = "videoFileListControl";
			this.videoFileListControl.Size = new Size( 240, 200 );
			this.videoFileListControl.TabIndex = 0;
			this.videoFileListControl.FileChangedEvent += new EventHandler( this.videoFileListControl_FileChangedEvent );
			// 
			// buttonPlay
			// 
			this.buttonPlay.Location = new Point( 15, 218 );
			this.buttonPlay.Name = "buttonPlay";
			this.buttonPlay.Size = new Size( 75, 23 );
			this.buttonPlay.TabIndex = 1;
			this.buttonPlay.Text = "再生";
			this.buttonPlay.UseVisualStyleBackColor = true;
			this.buttonPlay.Click += new EventHandler( this.buttonPlay_Click );
			// 
			// buttonPause
			// 
			this.buttonPause.Location = new Point( 96, 218 );
			this.buttonPause.Name = "buttonPause";
			this.buttonPause.Size = new Size( 75, 23 );
			this.buttonPause.TabIndex = 2;
			this.buttonPause.Text = "一時停止";
			this.buttonPause.UseVisualStyleBackColor = true;
			this.buttonPause.Click += new EventHandler( this.buttonPause_Click );
			// 
			// buttonStop
			// 
			this.buttonStop.Location = new Point( 177, 218 );
			this.buttonStop.Name = "buttonStop";
			this.buttonStop.Size = new Size( 75, 23 );
			this.buttonStop.TabIndex = 3;
			this.buttonStop.Text = "停止";
			this.buttonStop.UseVisualStyleBackColor = true;
			this.buttonStop.Click += new EventHandler( this.buttonStop_Click );
			// 
			// buttonScreenCapture
			// 
			this.buttonScreenCapture.Location = new Point( 15, 247 );
			this.buttonScreenCapture.Name = "buttonScreenCapture";
			this.buttonScreenCapture.Size = new Size( 115, 23 );
			this.buttonScreenCapture.TabIndex = 4;
			this.buttonScreenCapture.Text = "画面キャプチャ";
			this.buttonScreenCapture.UseVisualStyleBackColor = true;
			this.buttonScreenCapture.Click += new EventHandler( this.buttonScreenCapture_Click );
			// 
			// buttonSort
			// 
			this.buttonSort.Location = new Point( 136, 247 );
			this.buttonSort.Name = "buttonSort";
			this.buttonSort.Size = new Size( 116, 23 );
			this.buttonSort.TabIndex = 5;
			this.buttonSort.Text = "IPアドレス順";
			this.buttonSort.UseVisualStyleBackColor = true;
			this.buttonSort.Click += new EventHandler( this.buttonSort_Click );
			// 
			// checkBoxNumber
			// 
			this.checkBoxNumber.Location = new Point( 15, 276 );
			this.checkBoxNumber.Name = "checkBoxNumber";
			this.checkBoxNumber.Size = new Size( 237, 20 );
			this.checkBoxNumber.TabIndex = 6;
			this.checkBoxNumber.Text = "クライアント番号を表示";
			this.checkBoxNumber.UseVisualStyleBackColor = true;
			this.checkBoxNumber.CheckedChanged += new EventHandler( this.checkBoxNumber_CheckedChanged );
			// 
			// labelImageFormat
			// 
			this.labelImageFormat.Location = new Point( 15, 305 );
			this.labelImageFormat.Name = "labelImageFormat";
			this.labelImageFormat.Size = new Size( 90, 20 );
			this.labelImageFormat.Text = "送信画像形式";
			// 
			// comboBoxImageFormat
			// 
			this.comboBoxImageFormat.DropDownStyle = ComboBoxStyle.DropDownList;
			this.comboBoxImageFormat.Location = new Point( 111, 302 );
			this.comboBoxImageFormat.Name = "comboBoxImageFormat";
			this.comboBoxImageFormat.Size = new Size( 141, 20 );
			this.comboBoxImageFormat.TabIndex = 7;
			this.comboBoxImageFormat.SelectedIndexChanged += new EventHandler( this.comboBoxImageFormat_SelectedIndexChanged );
			// 
			// panelVideo
			// 
			this.panelVideo.BackColor = Color.Black;
			this.panelVideo.Location = new Point( 264, 12 );
			this.panelVideo.Name = "panelVideo";
			this.panelVideo.Size = new Size( 320, 240 );
			// 
			// clientPositionChangeControl
			// 
			this.clientPositionChangeControl.Location = new Point( 264, 258 );
			this.clientPositionChangeControl.Name = "clientPositionChangeControl";
			this.clientPositionChangeControl.Size = new Size( 320, 160 );
			this.clientPositionChangeControl.TabIndex = 8;
			// 
			// textBoxLog
			// 
			this.textBoxLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.textBoxLog.Location = new Point( 12, 424 );
			this.textBoxLog.Multiline = true;
			this.textBoxLog.Name = "textBoxLog";
			this.textBoxLog.ReadOnly = true;
			this.textBoxLog.ScrollBars = ScrollBars.Vertical;
			this.textBoxLog.Size = new Size( 572, 130 );
			this.textBoxLog.TabIndex = 9;
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new SizeF( 6F, 12F );
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size( 596, 566 );
			this.Controls.Add( this.videoFileListControl );
			this.Controls.Add( this.buttonPlay );
			this.Controls.Add( this.buttonPause );
			this.Controls.Add( this.buttonStop );
			this.Controls.Add( this.buttonScreenCapture );
			this.Controls.Add( this.buttonSort );
			this.Controls.Add( this.checkBoxNumber );
			this.Controls.Add( this.labelImageFormat );
			this.Controls.Add( this.comboBoxImageFormat );
			this.Controls.Add( this.panelVideo );
			this.Controls.Add( this.clientPositionChangeControl );
			this.Controls.Add( this.textBoxLog );
			this.Name = "Form1";
			this.Text = "MovieSplitter サーバー";
			this.ResumeLayout( false );
			this.PerformLayout();
		}
	}
}
