/*
 * Creates a style object of the requested type for one field of a data holder and, where property
 * data is given, fills it from that data. Each call builds a new object, and nothing is kept
 * between calls.
 */
using System;
using Dalvidex.Runtime.Core;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.Css
{
    /// <summary>
    /// Builds the objects of Dalvidex Css for buttons, text boxes,
    /// frames and contents.
    /// </summary>
    public class CDalvidexCssObjectCache
    {       
        public CDalvidexCssObjectCache()
        {
           
        }
        /// <summary>
        /// builds the css object of the given type for the field
        /// </summary>
        /// <param name="SourceObject"></param>
        /// <param name="PropData"></param>
        /// <param name="FieldName"></param>
        /// <param name="Mask"></param>
        /// <param name="TheType"></param>
        /// <returns></returns>
        public CDalvidexCssBaseObject BuildCssObject(IDalvidexDataHolder SourceObject, CDalvidexPropData PropData,
            string FieldName, int Mask, Type TheType)
        {
            CDalvidexCssBaseObject itemResult = null;
            // Types are compared exactly, so a subclass of a listed type matches no branch, and
            // the method returns null for it as for any unlisted type.
            if (TheType.Equals(typeof(CDalvidexCssButton)))
            {
                itemResult = new CDalvidexCssButton(SourceObject, FieldName, Mask);
                if (PropData!=null)
                    (itemResult as CDalvidexCssButton).ReadCachedAttributes(SourceObject, Mask, PropData);               
            }
            else if(TheType.Equals(typeof(CDalvidexCssTextBox)))
            {
                itemResult = new CDalvidexCssTextBox(SourceObject, FieldName, Mask);
                if (PropData != null)
                    (itemResult as CDalvidexCssTextBox).ReadCachedAttributes(SourceObject, Mask, PropData);               
            }
            else if (TheType.Equals(typeof(CDalvidexCssFrame)))
            {
                // A frame is only constructed here; its visual properties are not read, even when
                // PropData is given.
                itemResult = new CDalvidexCssFrame(SourceObject, FieldName, Mask);
            }
            else if (TheType.Equals(typeof(CDalvidexCssContent)))
            {
                // The content constructor takes no mask (its base uses the edit-visible mask), but
                // Mask is still passed when its properties are read.
                itemResult = new CDalvidexCssContent(SourceObject, FieldName );

                if (PropData != null)
                    (itemResult as CDalvidexCssContent).ReadVisualProperties(SourceObject, Mask, PropData);
            }
            return itemResult;
        }       
    }
}
