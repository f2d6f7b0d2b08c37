using System;
using System.Text;
using Windows.Foundation;

namespace Dalvidex.Ui.Common
{
    //Added to support RTF Component
    public class CDalvidexEncodingProvider : EncodingProvider
    {
        //-----------------------------------------------------------------
        public override Encoding GetEncoding(string name)
        {
            // CodePages are a platform-specific feature of Encoding, so requests
            // for them through the public EncodingProvider API aren't supported.
            if (name.Equals("Windows-1252", StringComparison.OrdinalIgnoreCase))
            {
                // Windows-1252 requests are answered with the ISO-8859-1 encoding rather than a
                // real code page.
                return Encoding.GetEncoding("iso-8859-1");
            }
            // Null tells the encoding lookup that this provider has no match, so other names fall
            // through to other providers.
            return null;
        }
        //-----------------------------------------------------------------
        public override Encoding GetEncoding(Int32 codepage)
        {
            // Same mapping as the name overload, keyed by code page number.
            if (codepage == 1252)
            {
                return Encoding.GetEncoding("iso-8859-1");
            }
            return null;
        }
        //-----------------------------------------------------------------
    }
}
