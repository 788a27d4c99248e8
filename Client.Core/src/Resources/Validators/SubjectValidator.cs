/*
 * Rejects a subject given either as blank text or as a SubjectViewModel with a blank Key,
 * returning the SubjectEmpty resource key.
 */
using System.Globalization;
using System.Windows.Controls;
using Client.Core.Model.Lang;
using Client.Core.ViewModel.Specified;

namespace Client.Core.Resources.Validators
{
	public sealed class SubjectValidator : ValidationRule
	{
		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			if (value is string stringValue && string.IsNullOrWhiteSpace(stringValue))
				return new ValidationResult(false, "Error.Feedback.SubjectEmpty");

			if (value is SubjectViewModel subject && string.IsNullOrWhiteSpace(subject.Key))
				return new ValidationResult(false, "Error.Feedback.SubjectEmpty");

			// Null and values of any other type pass unchecked.
			return ValidationResult.ValidResult;
		}
	}
}
