using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Graphics.Display;
using Windows.Storage;

namespace Dalvidex.Ui.Common
{
    /* most fonts in the universe where originally designed on the
     * premise that average lowercase letter x-height is roughly 1-4 of its em size: 16px * 1-4 = 12.8px of x-height
     * In most modern fonts the users have moved away from this font size thus we see 14px text.
     * Most common font sizes to utilize with larger to medium text vertical real estate:
        16px
        14px
        12px
        10px
        8px
    
      We want to design for fonts in the x-height range, not the em box size. The em box is just a theoretical
      and is closely related to how many characters are in the font or they're arranged.
     */
    public class CDalvidexFontUtils
    {
        /// <summary>
        /// Font metrics storage. Its organized into a tree structure indexed by the Font Family and Style,
        /// Font Weight and Size of the font requested. Family|FontStyle->FontWeight->Size-FontMetrics
        /// The indexing is a memory saving device so we're not recreating subtree nodes
        /// </summary>
        private static Dictionary<string, Dictionary<UInt16, Dictionary<int, CDalvidexFontUtils>>> FontMetricList = new Dictionary<string, Dictionary<ushort, Dictionary<int, CDalvidexFontUtils>>>();
        //--------------------------------------------------------------------------------
        private Dalvidex.Css.FontMetrics m_metrics;
        //--------------------------------------------------------------------------------
        public CDalvidexFontUtils(Dalvidex.Css.Font f, int Size)
        {
            // Built once per cache key, because GetFontMetrics keeps each instance it creates.
            m_metrics = new Dalvidex.Css.FontMetrics(f, Size);
        }
        //--------------------------------------------------------------------------------
        public Dalvidex.Css.FontMetrics Metrics
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_metrics;
            }
        }
        //--------------------------------------------------------------------------------
        public static Dalvidex.Css.FontMetrics GetFontMetrics(Dalvidex.Css.Font f, int Size)
        {
            // The whole lookup and insert runs under one lock on the shared static cache, so two
            // threads asking for the same key never build two entries.
            lock (FontMetricList)
            {
                // The key is family and style, then weight, then size, so each Font field picks
                // its own cached entry.
                string fs = f.FontFamily?.Source + "|" + FontStyleToInt(f.FontStyle);
                Dictionary<ushort, Dictionary<int, CDalvidexFontUtils>> wt;
                // Get the correct font style
                if (FontMetricList.ContainsKey(fs))
                    wt = FontMetricList[fs];
                else
                    FontMetricList[fs] = wt = new Dictionary<ushort, Dictionary<int, CDalvidexFontUtils>>();

                Dictionary<int, CDalvidexFontUtils> sz;
                // Get the correct font style weights
                if (wt.ContainsKey(FontWeightToInt(f.FontWeight)))
                    sz = wt[FontWeightToInt(f.FontWeight)];
                else
                    wt[FontWeightToInt(f.FontWeight)] = sz = new Dictionary<int, CDalvidexFontUtils>();

                // Get the correct font sizes
                if (sz.ContainsKey(Size))
                    return sz[Size].Metrics;

                // This is the new font metrics we're adding so add it to the sub-list
                CDalvidexFontUtils metric = new CDalvidexFontUtils(f, Size);
                // Entries are never removed; the cache grows with every new style, weight and size
                // combination.
                sz[Size] = metric;
                return metric.Metrics;
            }
        }
        //--------------------------------------------------------------------------------
        /// <summary>
        /// Converts the font weight structure into an integer for indexing
        /// </summary>
        /// <param name="weight"></param>
        /// <returns></returns>
        public static UInt16 FontWeightToInt(Windows.UI.Text.FontWeight weight)
        {
            // The raw weight value is the key, e.g. 400 for normal and 700 for bold.
            return weight.Weight;
        }
        //--------------------------------------------------------------------------------
        public static int FontStyleToInt(Windows.UI.Text.FontStyle style)
        {
            // The enum value of the style is the key.
            return (int)style;
        }
        //--------------------------------------------------------------------------------
    }
}
