using System;

namespace Belrolix.Application.MovieSplitter.Server
{
	/// <summary>
	/// DirectShowの接続に関する問題の例外
	/// </summary>
	public class DirectShowConnectException : ApplicationException
	{
		/// <summary>
		/// コンストラクタ
		/// </summary>
		public DirectShowConnectException()
		{
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public DirectShowConnectException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public DirectShowConnectException(string message, Exception exception)
			: base(message, exception)
		{
		}
	}
}
