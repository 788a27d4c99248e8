/*
 * Validates an attachment given as file paths or FileInfo objects. An empty selection passes,
 * while a single file must exist and have an allowed extension and size. Values of any other type
 * also pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Client.Core.Model.Lang;

namespace Client.Core.Resources.Validators
{
	public sealed class FilesValidator : ValidationRule
	{
		/// <summary>
		/// Compared with the upper-cased extension, so ".png" matches but ".jpeg" does not.
		/// </summary>
		internal static readonly string[] AllowedFiles = new string[]
		{
			".JPG",
			".PNG",
			".GIF",
		};

		// 5 MB
		internal const int MAXFILESIZE = 5 * 1024 * 1024;

		public override ValidationResult Validate(object value, CultureInfo cultureInfo) 
		{
			try
			{
				if (value is IEnumerable<string> fileStrings)
				{
					try
					{
						value = fileStrings.Select(p => new FileInfo(p));
					}
					catch
					{
						return new ValidationResult(false, "Error.Feedback.NotAFile");
					}
				}

				if (value is IEnumerable<FileInfo> fileInfos)
				{
					// Any, Count and First each enumerate the sequence again, re-running the path
					// projection every time.
					if (!fileInfos.Any())
						return ValidationResult.ValidResult;

					if (fileInfos.Count() > 1)
						return new ValidationResult(false, "Error.Feedback.TooMuchFiles");

					FileInfo file = fileInfos.First();

					if (!file.Exists)
						return new ValidationResult(false, "Error.Feedback.NotAFile");

					if (!AllowedFiles.Contains(Path.GetExtension(file.Name.ToUpperInvariant())))
						return new ValidationResult(false, "Error.Feedback.InvalidFileType");

					// A file of exactly 5,242,880 bytes is still accepted.
					if (file.Length > MAXFILESIZE)
						return new ValidationResult(false, "Error.Feedback.MaxFileSize");

				}

				return ValidationResult.ValidResult;
			}
			catch
			{
				return new ValidationResult(false, "Error.Feedback.NotAFile");
			}
		}
	}
}
