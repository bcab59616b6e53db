using System;
using System.Text;

namespace Brarebex.NoSpamProxy.UI.Common
{
	public static class Extensions
	{
		public static bool IsNullOrEmpty(this string value)
		{
			return string.IsNullOrEmpty(value);
		}

		/// <summary>
		/// The type, message and stack trace of the exception and of each inner exception.
		/// </summary>
		public static string FormatException(this Exception exception)
		{
			var text = new StringBuilder();
			for (var current = exception; current != null; current = current.InnerException)
			{
				if (current != exception)
				{
					text.AppendLine("---> Inner exception:");
				}

				text.AppendLine(current.GetType().FullName + ": " + current.Message);
				text.AppendLine(current.StackTrace);
			}

			return text.ToString();
		}
	}
}
