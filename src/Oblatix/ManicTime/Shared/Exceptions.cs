using System;

namespace Oblatix.ManicTime.Shared
{
	/// <summary>
	/// An operation that its input does not allow.
	/// </summary>
	public class OperationValidationException(string message) : Exception(message);
}
