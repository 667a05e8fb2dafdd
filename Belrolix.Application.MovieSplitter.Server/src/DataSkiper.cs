using System.Threading;

namespace Belrolix.Application.MovieSplitter.Server
{
	/// <summary>
	/// NULLの参照型であれば、待たずにスキップして使用できる戦術的クラス
	/// </summary>
	class DataSkiper<T> where T : class
	{
		//--------------------------------------------------
		#region Field
		//--------------------------------------------------

		/// <summary>NULLかもしれない参照を格納する</summary>
		private T top;

		/// <summary>格納値がNULLでない場合のシグナル</summary>
		private AutoResetEvent _are;

		//--------------------------------------------------
		#endregion
		//--------------------------------------------------

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public DataSkiper()
		{
			_are = new AutoResetEvent(false);
		}

		/// <summary>
		/// 値を取得し、取得したデータはクリアされる。
		/// </summary>
		/// <returns>格納値</returns>
		public T GetData()
		{
			// アトミックに格納値を取り出して返す。
			// その際、もとのロケーションの値にはnullを代入する。
			return Interlocked.Exchange<T>(ref top, null);
		}

		/// <summary>
		/// 時間を選ばずして値を格納する
		/// </summary>
		public T SetData(T value)
		{
			// アトミックに古いロケーションを返しつつ、新しい値を格納する。
			T old = Interlocked.Exchange<T>(ref top, value);

			// シグナルを立てる
			_are.Set();

			return old;
		}

		/// <summary>
		/// 中身が空なら、trueを返す
		/// </summary>
		public bool TopIsNull()
		{
			// This read is not atomic with GetData, so another thread can change the result right
			// after it is checked.
			return (null == top);
		}

		/// <summary>
		/// NULLでない値が代入された瞬間に、スレッドを再始動させる
		/// </summary>
		public void WaitOne()
		{
			// The event auto-resets, so one SetData wakes only one waiter, and several sets made
			// before a wait count as one.
			_are.WaitOne();
		}
	}
}
