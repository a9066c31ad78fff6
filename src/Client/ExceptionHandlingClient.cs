using System.Net.Sockets;

namespace NetDataLib.Client
{
	/// <summary>
	/// Client 측 통신 관련 예외를 처리하기 위한 class
	/// - Singleton으로 구현
	/// </summary>
	public class ExceptionHandlingClient : ExceptionHandling
	{
		#region 	// Static Member
		/// <summary>
		/// 클래스의 유일한 static 인스턴스
		/// </summary>
		private static ExceptionHandlingClient sThis;
		private static readonly object sLock = new object();
		/// <summary>
		/// Defaults to false, so IsConnected reports true until a network exception has been
		/// reported.
		/// </summary>
		private bool mNetworkError;
		#endregion

		#region		// Static Method
		/// <summary>
		/// Singleton 형태로 사용하기 위한 static method
		/// </summary>
		/// <returns>ExceptionHandling의 singleton instance</returns>
		public static ExceptionHandlingClient sGet()
		{
			// Locked, so two threads calling this together at first use get the same instance.
			lock (sLock)
			{
				if (sThis == null)
				{
					sThis = new ExceptionHandlingClient();
				}
			}

			return sThis;

		}
		#endregion	

		#region		// public method

		public void Initialize(ProcessExceptionDelegate aNewExceptionCallback)
		{
			// Replaces any earlier callback; calling Initialize again keeps only the last
			// delegate.
			mSendExceptionOnNetworkDelegate = aNewExceptionCallback;
		}

		public bool IsConnected()
		{
			return !mNetworkError;
		}

		public void ReportNetworkException()
		{
			mNetworkError = true;
		}

		public void ReportNetworkConnected()
		{
			mNetworkError = false;
		}

		#endregion
	}
}
