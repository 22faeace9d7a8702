namespace Oblatix.ManicTime.Shared.Validation
{
	/// <summary>
	/// A failure given back as a value: a code, a message, and what caused it.
	/// </summary>
	public record Error(string Code, string Message, object? Cause);
}
