/*
 * Gives the italic and normal font styles constants that can be used anywhere the platform's style
 * values are expected.
 */
using Windows.UI.Text;

namespace Dalvidex.Css
{
	public static class DalvidexFontStyles
	{
		public const FontStyle Normal = FontStyle.Normal;

		public const FontStyle Italic = FontStyle.Italic;
	}
}
