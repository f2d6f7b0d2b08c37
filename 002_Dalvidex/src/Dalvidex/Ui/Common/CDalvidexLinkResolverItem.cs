using Dalvidex.Runtime.Core;

namespace Dalvidex.Ui.Common
{
    /// <summary>
    /// One pick of a linked value: the field that asked (SourceField), the collection the value
    /// is picked from (DataColl) and its field that holds the value (MapField), the field of the
    /// edit object that receives it (LinkedTo) and the linked field shown for it (LinkedField).
    /// The list or drop list sets Pick to the chosen record (null to clear) and hands the item to
    /// the app's ItemPicked.
    /// </summary>
    public class CDalvidexLinkResolverItem
    {
        public CDalvidexDataCollection DataColl { get; set; }

        public CDalvidexDataObject Pick { get; set; }

        public string SourceField { get; set; }

        public string MapField { get; set; }

        public string LinkedTo { get; set; }

        public string LinkedField { get; set; }

        /// <summary>
        /// A pick made on a list page closes that page; drop lists pick in place.
        /// </summary>
        public bool ClosePage { get; set; } = true;
    }
}
