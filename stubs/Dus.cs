// Stand-in for the maker's diagnostics library Ixvera.Proglibs.Dus, written from what src/ calls.
using System;

namespace Ixvera.Proglibs.Dus
{
	/// <summary>
	/// Assertions and fatal errors; both throw, so the failure reaches the caller of the call that
	/// broke.
	/// </summary>
	public static class Dus
	{
		public static void Assert(bool condition, string message)
		{
			if (!condition)
			{
				throw new InvalidOperationException("Assertion failed: " + message);
			}
		}

		public static void Fatal(string message)
		{
			throw new InvalidOperationException("Fatal: " + message);
		}
	}
}
