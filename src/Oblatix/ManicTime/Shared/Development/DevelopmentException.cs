using System;

namespace Oblatix.ManicTime.Shared.Development
{
	/// <summary>
	/// A fault in the program itself rather than in its data; it is passed on, not logged as a
	/// user's failure.
	/// </summary>
	public class DevelopmentException(string message) : Exception(message);
}
