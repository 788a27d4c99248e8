/*
 * WPF validation rule for an e-mail address: it converts the domain to ASCII, then checks a loose
 * pattern, returning a resource key rather than display text as the error content.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using Client.Core.Model.Lang;

namespace Client.Core.Resources.Validators
{
	public sealed class EmailValidator : ValidationRule
	{
		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			string emailaddress = value as string;
			bool isValid = true;

			if (string.IsNullOrWhiteSpace(emailaddress))
				return new ValidationResult(false, "Error.Feedback.EmailEmpty");

			if (isValid)
			{
				// Group 2 is everything after the first @; a regex timeout or an IdnMapping error
				// on a malformed domain ends in the catch.
				try
				{
					// Normalize the domain
					emailaddress = Regex.Replace(emailaddress, @"(@)(.+)$", DomainMapper, RegexOptions.None, TimeSpan.FromMilliseconds(200));

				}
				catch
				{
					isValid = false;
				}
			}

			if (isValid)
			{
				try
				{
					isValid = Regex.IsMatch(emailaddress, @"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
				}
				catch
				{
					isValid = false;
				}
			}

			if (!isValid)
				return new ValidationResult(false, "Error.Feedback.EmailInvalid");

			return ValidationResult.ValidResult;

			// Examines the domain part of the email and normalizes it.
			static string DomainMapper(Match match)
			{
				var idn = new IdnMapping();
				string domainName = idn.GetAscii(match.Groups[2].Value);
				return match.Groups[1].Value + domainName;
			}
		}
	}
}
