/*
 * Turns configuration text into type and member specs by position alone. A type is an optional
 * "[Assembly]", a dotted name and an optional trailing "[]". A member is an optional element type,
 * then a path: a parenthesised parameter list and angle-bracketed generic arguments are cut from
 * it before its last dot separates the declaring type from the name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace APIUpdater.Framework.Configuration
{
	[Flags]
	public enum ReferenceParserOptions
	{
		None = 0,
		ExtractGenericArguments = 1
	}

	public static class ReferenceParser
	{
		public static TypeReferenceSpec ParseType(string text)
		{
			text = text.Trim();
			string assembly = null;
			if (text.StartsWith("["))
			{
				// The first ']' ends the assembly; without one, end is -1 and Substring throws.
				var end = text.IndexOf(']');
				assembly = text.Substring(1, end - 1).Trim();
				text = text.Substring(end + 1).Trim();
			}

			var isArray = text.EndsWith("[]");
			if (isArray)
				text = text.Substring(0, text.Length - 2);

			var dot = text.LastIndexOf('.');
			var spec = new TypeReferenceSpec(assembly, dot < 0 ? null : text.Substring(0, dot), text.Substring(dot + 1));
			return isArray ? spec.MakeArray() : spec;
		}

		/// <summary>
		/// For example, "float UnityEngine.Rigidbody.AddForce(float)" gives element type float,
		/// declaring type UnityEngine.Rigidbody, name AddForce and parameters ["float"]. With more
		/// than two parts, only the last two are read.
		/// </summary>
		public static MemberReferenceSpec ParseMember(string text)
		{
			var parts = SplitOutsideBrackets(text.Trim());
			var elementType = parts.Count > 1 ? ParseType(parts[parts.Count - 2]) : TypeReferenceSpec.Wildcard;
			var path = parts[parts.Count - 1];

			string[] parameters = null;
			var open = path.IndexOf('(');
			if (open >= 0)
			{
				parameters = ListBetween(path, open, ')').ToArray();
				path = path.Substring(0, open);
			}

			var genericArguments = new List<string>();
			var lessThan = path.IndexOf('<');
			if (lessThan >= 0)
			{
				genericArguments = ListBetween(path, lessThan, '>');
				path = path.Substring(0, lessThan);
			}

			var dot = path.LastIndexOf('.');
			// With no dot, as in "mass", the declaring type has all parts null and the name is the
			// whole path.
			var declaringType = dot > path.IndexOf(']') ? ParseType(path.Substring(0, dot)) : new TypeReferenceSpec(null, null, null);
			// The fourth argument is true whenever parentheses were present, even empty ones as in
			// "AddForce()".
			return new MemberReferenceSpec(declaringType, path.Substring(dot + 1).Trim(), elementType, parameters != null, parameters) { GenericArguments = genericArguments };
		}

		static List<string> ListBetween(string text, int open, char close)
		{
			return text.Substring(open + 1, text.LastIndexOf(close) - open - 1).Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
		}

		// Splits on spaces outside brackets; a lone "[Assembly]" token joins the next one.
		static List<string> SplitOutsideBrackets(string text)
		{
			var parts = new List<string>();
			int depth = 0, start = 0;
			for (var i = 0; i <= text.Length; i++)
			{
				if (i == text.Length || (text[i] == ' ' && depth == 0))
				{
					if (i > start)
						parts.Add(text.Substring(start, i - start));
					start = i + 1;
				}
				else if ("[(<".IndexOf(text[i]) >= 0)
					depth++;
				else if ("])>".IndexOf(text[i]) >= 0)
					depth--;
			}

			for (var i = parts.Count - 2; i >= 0; i--)
			{
				if (parts[i].StartsWith("[") && parts[i].EndsWith("]"))
				{
					parts[i] += " " + parts[i + 1];
					parts.RemoveAt(i + 1);
				}
			}
			return parts;
		}
	}
}
