using System;
using LormeDor.Front.ChoiceQr.Services.Helpers;
using StreamJsonRpc;

namespace LormeDor.Front.ChoiceQr.Rpc
{
	/// <summary>
	/// Custom RPC exception that has a custom error code.
	/// </summary>
	public class RpcException : LocalRpcException
	{
		/// <summary>
		/// A fixed code sent to RPC clients so they can tell these errors apart from
		/// library-generated ones.
		/// </summary>
		private readonly int _errorCode = -33000;

		/// <param name="message">Exception message.</param>
		public RpcException(string message) : base(message)
		{
			ErrorCode = _errorCode;
		}

		/// <param name="message">Exception message.</param>
		/// <param name="innerException">RPC exception.</param>
		protected RpcException(string message, Exception innerException) : base(message, innerException)
		{
			ErrorCode = _errorCode;
		}
	}
}
