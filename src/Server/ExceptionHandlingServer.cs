using System.Net.Sockets;

namespace NetDataLib.Server
{
	/// <summary>
	/// Server 측 통신 관련 예외를 처리하기 위한 class
	/// - Singleton으로 구현
	/// </summary>
	public class ExceptionHandlingServer : ExceptionHandling
	{
		#region 	// Static Member
		/// <summary>
		/// 클래스의 유일한 static 인스턴스
		/// </summary>
		private static ExceptionHandlingServer sThis;
		private static readonly object sLock = new object();
		#endregion
		
		#region		// Static Method
		/// <summary>
		/// Singleton 형태로 사용하기 위한 static method
		/// </summary>
		/// <returns>ExceptionHandling의 singleton instance</returns>
		public static ExceptionHandlingServer sGet()
		{
			// Lazy creation under a lock, so concurrent first calls get the same instance.
			lock (sLock)
			{
				if (sThis == null)
				{
					sThis = new ExceptionHandlingServer();
				}
			}

			return sThis;

		}
		#endregion	

		#region		// public method

		public void Initialize(ProcessExceptionDelegate aNewExceptionCallback)
		{
			// Overwrites the callback stored in the shared base field, so only the last registered
			// handler is used.
			mSendExceptionOnNetworkDelegate = aNewExceptionCallback;
		}

		#endregion
	}
}
