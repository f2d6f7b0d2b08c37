using System;
using System.Collections.Generic;

#pragma warning disable 1591, 0067

namespace Dalvidex.Runtime.Core
{
	/// <summary>
	/// One rule of an app stylesheet: its attributes by name ("extends" among
	/// them). Attribute names are matched without regard to case, as CSS property names are.
	/// </summary>
	public class CDalvidexCssRule
	{
		#region Constructor/Variables

		public CDalvidexCssRule()
		{
			m_lstAttributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		}

		private Dictionary<string, string> m_lstAttributes;

		#endregion

		#region Public methods

		public bool Contains(string AttrName)
		{
			return AttrName != null && m_lstAttributes.ContainsKey(AttrName);
		}

		/// <summary>
		/// The attribute's value, or an empty string when the rule does not have it.
		/// </summary>
		public string GetRuleValue(string AttrName)
		{
			string strValue;
			if (AttrName != null && m_lstAttributes.TryGetValue(AttrName, out strValue))
				return strValue;
			return string.Empty;
		}

		/// <summary>
		/// A later declaration of the same attribute replaces the earlier one.
		/// </summary>
		public void SetRuleValue(string AttrName, string Value)
		{
			m_lstAttributes[AttrName] = Value;
		}

		#endregion
	}
}
