using System;
using System.Globalization;
using System.Security;
using Client.Core.Model.Lang;
using Microsoft.Win32;

namespace Client.Core.Model
{
	internal static class Extensions
	{
		internal static string BytesToString(this long bytes, string? zeroValue)
		{
			// Only the magnitude is formatted; a minus sign is prefixed afterwards.
			bool mindBytesSign = false;
			if (bytes < 0)
			{
				mindBytesSign = true;
				bytes = Math.Abs(bytes);
			}

			if (bytes == 0 && zeroValue != null) 
				return zeroValue;

			// Tries TB down to bytes and picks the largest unit of which the value is at least a
			// tenth, e.g. 200 bytes is above 0.1 kB and gives "0.2 kB"; zero is given in bytes.
			for (long oneDimPower = 4; oneDimPower >= 0; oneDimPower--)
			{
				double oneDimMult = oneDimPower > 0 ? Math.Pow(1024, oneDimPower) : 1;
				if (bytes >= oneDimMult * 0.1 || oneDimPower == 0)
				{
					string dimText = (oneDimPower - 1) switch
					{
						3 => LocalizedResources.GetString("Dimension.TB"),
						2 => LocalizedResources.GetString("Dimension.GB"),
						1 => LocalizedResources.GetString("Dimension.MB"),
						0 => LocalizedResources.GetString("Dimension.kB"),
						_ => LocalizedResources.GetString("Dimension.B"),
					};

					// Rounded to two decimals with invariant culture, so the separator is always a
					// dot.
					string result = Math.Round(bytes / oneDimMult, 2).ToString(CultureInfo.InvariantCulture);

					return $"{(mindBytesSign ? "-" : string.Empty)}{result} {dimText}";
				}
			}

			throw new InvalidOperationException($"Cannot convert {bytes} bytes to string by unknown reason");
		}
	}
}
