/*
 * Holds two one-character strings named after Windows Installer advertise flags; calling ToString
 * with a culture on a string just returns that string.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Brarebex.NoSpamProxy.Setup.Tester
{
	[SuppressMessage("ReSharper", "InconsistentNaming", Justification = "This class is named after a Win32 constant.")]
	internal static class MsiAdvertiseProductFlag
	{
		public static readonly string MachineAssign = "\x0".ToString(CultureInfo.InvariantCulture);
		public static readonly string UserAssign = "\x1".ToString(CultureInfo.InvariantCulture);
	}
}
