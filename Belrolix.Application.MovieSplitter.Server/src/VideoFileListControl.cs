/*
 * Keeps the playlist of video files and tracks which one is current. Each list item carries a
 * FilePathAndName in its Tag, and currentFile points at one of those objects. innerUpdatelistView
 * redraws each item's text and colour from that object's flags. The user changes the current file
 * by activating an item, which raises FileChangedEvent. Playback code calls GetNextFile, from any
 * thread, to step through the list in a loop.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Threading;

namespace Belrolix.Application.MovieSplitter.Server
{
	/// <summary>
	/// ファイルリストを表示するやつ。
	/// </summary>
	internal class VideoFileListControl : UserControl
	{
		/// <summary>
		/// ファイルを採用する拡張子たちです。
		/// </summary>
		private const string videoExtension = "*.avi;*.mpg;*.mpeg;*.wmv;*.asf;*.gif;*.mkv;*.mp4;*.flv;*.divx;*.rm";

		FilePathAndName currentFile;

		/// <summary>
		/// 再生リストが変更されたときに。
		/// </summary>
		public event EventHandler FileChangedEvent;

		// 開いているファイルは青
		static Color OpenFileColor = Color.Blue;
		// 再生できないファイルは赤
		static Color CannotOpenFileColor = Color.Red;
		// 通常ファイルは黒
		static Color NormalColor = Color.Black;

		private System.ComponentModel.IContainer components = null;
		private Button buttonAppend;
		private Button buttonDelete;
		private Button buttonDeleteAll;
		private ListView listViewMain;
		private ColumnHeader columnHeaderFileName;
		private ToolTip toolTipMain;


		public FilePathAndName CurrentFile
		{
			get
			{
				return currentFile;
			}
		}

		public VideoFileListControl()
		{
			InitializeComponent();
			this.toolTipMain.SetToolTip( this.buttonAppend, "再生ファイルを追加します" );
			this.toolTipMain.SetToolTip( this.buttonDelete, "再生ファイルを削除します" );
			this.toolTipMain.SetToolTip( this.buttonDeleteAll, "再生ファイルを全部削除します" );
			this.toolTipMain.SetToolTip( this.listViewMain, "再生候補リストです。" );
		}

		private void buttonAppend_Click( object sender, EventArgs e )
		{
			using ( OpenFileDialog dia = new OpenFileDialog() )
			{
				// The same extension list serves as both the label and the pattern of the dialog
				// filter. It only filters the dialog: AppendFile accepts any existing path.
				dia.Filter = "動画("
					+ videoExtension + ")|"
					+ videoExtension + "|すべてのファイル(*.*)|*.*";
				dia.RestoreDirectory = true;
				dia.Multiselect = true;
				dia.Title = "開くファイルを選択してください。";

				dia.ShowDialog();

				// The dialog result is not checked. On cancel FileNames is an empty array, so
				// nothing is added.
				AppendFile( dia.FileNames );
			}
		}

		private void buttonDelete_Click( object sender, EventArgs e )
		{
			this.listViewMain.SuspendLayout();
			// Index 0 is always removed because each removal shrinks SelectedItems. A removed
			// current file stays in currentFile until GetNextFile falls back to the first item.
			while ( this.listViewMain.SelectedItems.Count != 0 )
			{
				this.listViewMain.Items.Remove( this.listViewMain.SelectedItems[0] );
			}
			innerUpdatelistView();
			this.listViewMain.ResumeLayout();
		}

		private void buttonDeleteAll_Click( object sender, EventArgs e )
		{
			this.listViewMain.SuspendLayout();
			this.listViewMain.Items.Clear();
			innerUpdatelistView();
			this.listViewMain.ResumeLayout();
		}

		/// <summary>
		/// ファイルパスを追加します。
		/// </summary>
		/// <param name="filePath"></param>
		public void AppendFile( string[] filePath )
		{
			this.listViewMain.SuspendLayout();
			for ( int i = 0; i < filePath.Length; i++ )
			{
				// Missing paths are skipped silently. Repeats of one path are added as separate
				// entries, each with its own state.
				if ( File.Exists( filePath[i] ) )
				{
					FilePathAndName fpan = new FilePathAndName( filePath[i] );
					ListViewItem lvi = new ListViewItem();
					lvi.Tag = fpan;
					this.listViewMain.Items.Add( lvi );
				}
			}
			innerUpdatelistView();
			this.listViewMain.ResumeLayout();
		}

		public void AppendFile( string filePath )
		{
			if ( !File.Exists( filePath ) )
				return;

			this.listViewMain.SuspendLayout();

			FilePathAndName fpan = new FilePathAndName( filePath );
			ListViewItem lvi = new ListViewItem();
			lvi.Tag = fpan;
			this.listViewMain.Items.Add( lvi );
			innerUpdatelistView();

			this.listViewMain.ResumeLayout();
		}

		/// <summary>
		/// ListViewItem の表示を現在の状態にあわせて更新します。
		/// </summary>
		/// <remarks>常に呼出し元で Invoke メソッドを使用してスレッドセーフな呼出をしている場合のみコールします。</remarks>
		private void innerUpdatelistView()
		{
			// Re-marking the current file here keeps it blue after every redraw, unless it is
			// marked as unable to open.
			if ( currentFile != null )
				currentFile.FileOpen = true;
			for ( int i = 0; i < this.listViewMain.Items.Count; i++ )
			{
				ListViewItem lvi = this.listViewMain.Items[i];
				FilePathAndName fpan = (FilePathAndName)lvi.Tag;
				lvi.Text = fpan.ToString();
				// The cannot-open state wins over the open state, so a file that fails to play shows
				// red even while it is current.
				if ( !fpan.FileCanOpen )
					lvi.ForeColor = CannotOpenFileColor;
				else if ( fpan.FileOpen )
					lvi.ForeColor = OpenFileColor;
				else
					lvi.ForeColor = NormalColor;
			}
		}
		/// <summary>
		/// ListViewItem の表示を現在の状態にあわせて更新します。
		/// </summary>
		public void UpdateListView()
		{
			// When called from another thread, this marshals to the UI thread and runs itself
			// again there.
			if ( this.InvokeRequired )
			{
				this.Invoke( new ThreadStart( UpdateListView ) );
			}
			else
			{
				this.listViewMain.SuspendLayout();
				innerUpdatelistView();
				this.listViewMain.ResumeLayout();
			}
		}

		private void listViewMain_ItemActivate( object sender, EventArgs e )
		{
			// リストアイテムが選択された
			ListViewItem lvi = this.listViewMain.SelectedItems[0];
			FilePathAndName fpan = (FilePathAndName)lvi.Tag;
			// The previous file loses its open flag before the new one gets it, so the previous
			// file returns to its normal colour.
			if ( currentFile != null )
				currentFile.FileOpen = false;
			fpan.FileOpen = true;

			// 表示ファイルの変更
			currentFile = fpan;

			// Listeners run before the list is redrawn, and can already read the new CurrentFile.
			if ( this.FileChangedEvent != null )
				this.FileChangedEvent( this, EventArgs.Empty );

			// リストビュー更新
			this.listViewMain.SuspendLayout();
			this.listViewMain.SelectedItems.Clear();
			innerUpdatelistView();
			this.listViewMain.ResumeLayout();
		}

		delegate FilePathAndName GetNetFileDelegate();

		/// <summary>
		/// 次のファイルを取得しつつ、現在ファイルを更新します。
		/// </summary>
		/// <returns>現在再生予定(又は再生中)のファイル情報</returns>
		public FilePathAndName GetNextFile()
		{
			// From another thread, the call is marshalled to the UI thread and its result is
			// returned through Invoke.
			if ( this.InvokeRequired )
				return (FilePathAndName)this.Invoke( new GetNetFileDelegate( GetNextFile ) );

			if ( currentFile != null )
			{
				currentFile.FileOpen = false;
				int index = -1;
				for ( int i = 0; i < this.listViewMain.Items.Count; i++ )
				{
					// The match is by reference, so the same path appearing elsewhere in the list
					// is not mistaken for the current entry.
					if ( this.listViewMain.Items[i].Tag == currentFile )
					{
						index = i;
						break;
					}
				}
				currentFile = null;

				if ( index != -1 )
				{
					// The index wraps to the start: with 3 items and the current file at index 2,
					// (2 + 1) % 3 = 0.
					index = ( index + 1 ) % this.listViewMain.Items.Count;
					currentFile = (FilePathAndName)this.listViewMain.Items[index].Tag;
				}
			}

			// Also reached when the current file was deleted from the list. With an empty list the
			// method returns null.
			if ( currentFile == null )
			{
				// currentFile の初期値にする
				if ( this.listViewMain.Items.Count >= 1 )
					currentFile = (FilePathAndName)this.listViewMain.Items[0].Tag;
			}

			// The new current file is flagged open only on the next innerUpdatelistView call, for
			// example through UpdateListView.
			return currentFile;
		}

		private void listViewMain_Resize( object sender, EventArgs e )
		{
			// Keeps the single column 25 pixels narrower than the list. At the initial width of
			// 153 the column is 128.
			this.listViewMain.Columns[0].Width = this.listViewMain.Width - 25;
		}

		public string[] GetPathList()
		{
			List<string> list = new List<string>( this.listViewMain.Items.Count );
			for ( int i = 0; i < this.listViewMain.Items.Count; i++ )
			{
				FilePathAndName fpan = (FilePathAndName)this.listViewMain.Items[i].Tag;
				// Paths are returned in display order, duplicates included.
				list.Add( fpan.FilePath );
			}

			return list.ToArray();
		}

		public int GetPathCount()
		{
			return this.listViewMain.Items.Count;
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
			this.components = new System.ComponentModel.Container();
			this.buttonAppend = new Button();
			this.buttonDelete = new Button();
			this.buttonDeleteAll = new Button();
			this.listViewMain = new ListView();
			this.columnHeaderFileName = new ColumnHeader();
			this.toolTipMain = new ToolTip( this.components );
			this.SuspendLayout();
			// 
			// buttonAppend
			// 
			this.buttonAppend.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.buttonAppend.Location = new Point( 3, 121 );
			this.buttonAppend.Name = "buttonAppend";
			this.buttonAppend.Size = new Size( 46, 23 );
			this.buttonAppend.TabIndex = 1;
			this.buttonAppend.Text = "追加";
			this.buttonAppend.UseVisualStyleBackColor = true;
			this.buttonAppend.Click += new EventHandler( this.buttonAppend_Click );
			// 
			// buttonDelete
			// 
			this.buttonDelete.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.buttonDelete.Location = new Point( 55, 121 );
			this.buttonDelete.Name = "buttonDelete";
			this.buttonDelete.Size = new Size( 42, 23 );
			this.buttonDelete.TabIndex = 2;
			this.buttonDelete.Text = "削除";
			this.buttonDelete.UseVisualStyleBackColor = true;
			this.buttonDelete.Click += new EventHandler( this.buttonDelete_Click );
			// 
			// buttonDeleteAll
			// 
			this.buttonDeleteAll.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.buttonDeleteAll.Location = new Point( 104, 121 );
			this.buttonDeleteAll.Name = "buttonDeleteAll";
			this.buttonDeleteAll.Size = new Size( 52, 23 );
			this.buttonDeleteAll.TabIndex = 3;
			this.buttonDeleteAll.Text = "全削除";
			this.buttonDeleteAll.UseVisualStyleBackColor = true;
			this.buttonDeleteAll.Click += new EventHandler( this.buttonDeleteAll_Click );
			// 
			// listViewMain
			// 
			this.listViewMain.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.listViewMain.Columns.AddRange( new ColumnHeader[] { this.columnHeaderFileName } );
			this.listViewMain.Location = new Point( 3, 3 );
			this.listViewMain.Name = "listViewMain";
			this.listViewMain.Size = new Size( 153, 112 );
			this.listViewMain.TabIndex = 0;
			this.listViewMain.UseCompatibleStateImageBehavior = false;
			this.listViewMain.View = View.Details;
			this.listViewMain.ItemActivate += new EventHandler( this.listViewMain_ItemActivate );
			this.listViewMain.Resize += new EventHandler( this.listViewMain_Resize );
			// 
			// columnHeaderFileName
			// 
			this.columnHeaderFileName.Text = "ファイル名";
			this.columnHeaderFileName.Width = 100;
			// 
			// VideoFileListControl
			// 
			this.AutoScaleDimensions = new SizeF( 6F, 12F );
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add( this.listViewMain );
			this.Controls.Add( this.buttonDeleteAll );
			this.Controls.Add( this.buttonDelete );
			this.Controls.Add( this.buttonAppend );
			this.Name = "VideoFileListControl";
			this.Size = new Size( 160, 148 );
			this.ResumeLayout( false );
		}
	}
}
