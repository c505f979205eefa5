/*
 * Replaces {n} placeholders with the n-th argument; null arguments, indexes past the end and
 * indexes too large for int become empty text instead of throwing.
 */
using System;
using System.Text.RegularExpressions;

namespace BRIDATO.Util
{
	public static class StringExtensions
	{
		private static readonly Regex TokenRegex = new Regex("\\{(\\d+)\\}", RegexOptions.Compiled);

		public static string SafeFormat(this string chaine, params string[] arguments)
		{
			if (string.IsNullOrEmpty(chaine))
			{
				return chaine;
			}
			
			return TokenRegex.Replace(chaine, match =>
			{
				// "{0}-{3}" with arguments "a" and "b" gives "a-".
				if (int.TryParse(match.Groups[1].Value, out int index) && index < arguments.Length)
				{
					return arguments[index] ?? string.Empty;
				}

				return string.Empty;
			});
		}
	}
}
