using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

#pragma warning disable 1591, 0067

namespace Dalvidex.Runtime.Core
{
	/// <summary>
	/// Parses an app stylesheet (the &lt;style url&gt; files of app.xml) into rules kept by
	/// selector. A selector is matched as written: ".money", "prop.money:N", "prop:N", "group",
	/// "coll.list". "a, b { … }" gives both selectors the declarations, and a selector met again
	/// adds to its rule, later values winning. Comments are /* … */; a value may be quoted.
	/// </summary>
	public class CDalvidexCssParser
	{
		#region Constants

		/// <summary>
		/// The node names the runtime looks stylesheets up by (coll, prop, group, frame,
		/// contents). An "extends" naming one of them is taken as written, not as a class.
		/// </summary>
		public static readonly HashSet<string> ReservedSelectors = new HashSet<string>(StringComparer.Ordinal)
		{
			"coll", "prop", "group", "frame", "contents"
		};

		#endregion

		#region Constructor/Variables

		public CDalvidexCssParser()
		{
			m_lstRules = new Dictionary<string, CDalvidexCssRule>(StringComparer.Ordinal);
		}

		private Dictionary<string, CDalvidexCssRule> m_lstRules;

		#endregion

		#region Public methods

		/// <summary>
		/// Reads the whole stream in the given encoding and parses it. False on a syntax error;
		/// the rules read before the error stay.
		/// </summary>
		public bool LoadFile(Stream InStream, Encoding Enc)
		{
			string strText;
			using (StreamReader reader = new StreamReader(InStream, Enc ?? Encoding.UTF8, true, 4096, true))
				strText = reader.ReadToEnd();
			return ParseString(strText);
		}

		public CDalvidexCssRule GetRuleBySelector(string Selector)
		{
			CDalvidexCssRule rule;
			if (Selector != null && m_lstRules.TryGetValue(Selector.Trim(), out rule))
				return rule;
			return null;
		}

		#endregion

		#region Private methods

		private bool ParseString(string Text)
		{
			string strText = StripComments(Text);
			if (strText == null)
				return false;

			int nPos = 0;
			while (true)
			{
				int nOpen = strText.IndexOf('{', nPos);
				if (nOpen < 0)
					return strText.Substring(nPos).Trim().Length == 0 && strText.IndexOf('}', nPos) < 0;
				int nClose = strText.IndexOf('}', nOpen + 1);
				if (nClose < 0)
					return false;

				string strSelectors = strText.Substring(nPos, nOpen - nPos);
				string strBody = strText.Substring(nOpen + 1, nClose - nOpen - 1);
				if (strSelectors.IndexOf('}') >= 0 || strBody.IndexOf('{') >= 0)
					return false;

				List<KeyValuePair<string, string>> lstDecls = ParseDeclarations(strBody);
				if (lstDecls == null)
					return false;

				foreach (string strPiece in strSelectors.Split(','))
				{
					string strSelector = strPiece.Trim();
					if (strSelector.Length == 0)
						return false;
					CDalvidexCssRule rule;
					if (!m_lstRules.TryGetValue(strSelector, out rule))
					{
						rule = new CDalvidexCssRule();
						m_lstRules[strSelector] = rule;
					}
					foreach (KeyValuePair<string, string> decl in lstDecls)
						rule.SetRuleValue(decl.Key, decl.Value);
				}
				nPos = nClose + 1;
			}
		}

		/// <summary>
		/// "name: value; name2: 'va;lue'" → pairs; null when a declaration has no name or no ':'.
		/// </summary>
		private static List<KeyValuePair<string, string>> ParseDeclarations(string Body)
		{
			List<KeyValuePair<string, string>> lst = new List<KeyValuePair<string, string>>();
			StringBuilder sb = new StringBuilder();
			char chQuote = '\0';
			for (int i = 0; i <= Body.Length; i++)
			{
				char ch = i < Body.Length ? Body[i] : ';';
				if (chQuote != '\0')
				{
					if (ch == chQuote)
						chQuote = '\0';
					sb.Append(ch);
					if (i == Body.Length)
						return null;
					continue;
				}
				if (ch == '"' || ch == '\'')
					chQuote = ch;
				if (ch != ';')
				{
					sb.Append(ch);
					continue;
				}
				string strDecl = sb.ToString().Trim();
				sb.Clear();
				if (strDecl.Length == 0)
					continue;
				int nColon = strDecl.IndexOf(':');
				if (nColon <= 0)
					return null;
				string strName = strDecl.Substring(0, nColon).Trim();
				string strValue = strDecl.Substring(nColon + 1).Trim();
				if (strValue.Length >= 2 && (strValue[0] == '"' || strValue[0] == '\'') && strValue[strValue.Length - 1] == strValue[0])
					strValue = strValue.Substring(1, strValue.Length - 2);
				lst.Add(new KeyValuePair<string, string>(strName, strValue));
			}
			return lst;
		}

		/// <summary>
		/// Removes /* … */ comments; null when one is not closed.
		/// </summary>
		private static string StripComments(string Text)
		{
			StringBuilder sb = new StringBuilder(Text.Length);
			int nPos = 0;
			while (true)
			{
				int nStart = Text.IndexOf("/*", nPos, StringComparison.Ordinal);
				if (nStart < 0)
				{
					sb.Append(Text, nPos, Text.Length - nPos);
					return sb.ToString();
				}
				int nEnd = Text.IndexOf("*/", nStart + 2, StringComparison.Ordinal);
				if (nEnd < 0)
					return null;
				sb.Append(Text, nPos, nStart - nPos).Append(' ');
				nPos = nEnd + 2;
			}
		}

		#endregion
	}
}
