/*
 * Pairs a main data object, fixed when constructed, with a string-to-string field dictionary that
 * starts empty; both are read-only properties, so the dictionary is changed in place.
 */
using System.Collections.Generic;

namespace Dalvidex.Runtime.Core {
    public class CLinkData {
        private Dictionary<string, string> m_lstFields;
        private CDalvidexDataObject m_main;

        public CLinkData(CDalvidexDataObject MainObject) {
            m_main = MainObject;
            m_lstFields = new Dictionary<string, string>();
        }

        public Dictionary<string, string> Fields {
            get {
                return m_lstFields;
            }
        }

        public CDalvidexDataObject Main {
            get {
                return m_main;
            }
        }
    }
}
