/*
 * Carries one validation failure as a single error message string.
 */
namespace Oblatix.ManicTime.Shared.Validation.ValidationErrors
{
	public record ValidationError(string ErrorMessage);
}
