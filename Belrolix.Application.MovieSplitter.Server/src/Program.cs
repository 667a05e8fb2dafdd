/*
 * Runs Form1 as the main window on an STA thread, then Environment.Exit ends the process even if
 * foreground threads remain.
 */
using System;
using System.Windows.Forms;

namespace Belrolix.Application.MovieSplitter.Server
{
	static class Program
	{
		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main()
		{
			System.Windows.Forms.Application.EnableVisualStyles();
			System.Windows.Forms.Application.SetCompatibleTextRenderingDefault( false );
			System.Windows.Forms.Application.Run( new Form1() );
			Environment.Exit( 0 );
		}
	}
}
