/*
 * String helpers: Unquote trims, then strips one surrounding pair of double quotes, leaving a lone
 * '"' as is; ParseType forwards to ReferenceParser.
 */
using APIUpdater.Framework.Configuration;

namespace APIUpdater.Framework.Util
{
	public static class StringExtensions
	{
		public static string Unquote(this string text)
		{
			text = text.Trim();
			return text.Length > 1 && text[0] == '"' && text[text.Length - 1] == '"' ? text.Substring(1, text.Length - 2) : text;
		}

		public static TypeReferenceSpec ParseType(this string text)
		{
			return ReferenceParser.ParseType(text);
		}
	}
}
