/*
 * Rejects a message that is null, not a string, empty or only whitespace, returning a resource key
 * as the error content.
 */
using System.Globalization;
using System.Windows.Controls;
using Client.Core.Model.Lang;

namespace Client.Core.Resources.Validators
{
	public sealed class MessageValidator : ValidationRule
	{
		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			if (string.IsNullOrWhiteSpace(value as string))
				return new ValidationResult(false, "Error.Feedback.MessageEmpty");

			return ValidationResult.ValidResult;
		}
	}
}
