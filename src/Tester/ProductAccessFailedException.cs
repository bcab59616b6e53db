/*
 * Exception thrown by Product when a Windows Installer query or enumeration returns an error code.
 */
using System;
using System.Runtime.Serialization;

namespace Brarebex.NoSpamProxy.Setup.Tester
{
	[Serializable]
	public sealed class ProductAccessFailedException : Exception
	{
		public ProductAccessFailedException()
		{ }

		public ProductAccessFailedException(string message)
			: base(message)
		{ }

		public ProductAccessFailedException(string message, Exception innerException)
			: base(message, innerException)
		{ }

		/// <summary>
		/// Used when an instance is deserialized.
		/// </summary>
		private ProductAccessFailedException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{ }
	}
}
