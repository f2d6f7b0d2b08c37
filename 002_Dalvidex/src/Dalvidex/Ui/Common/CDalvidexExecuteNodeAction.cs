/*
 * Wraps running a named node for a data object as a UI action. The constructor takes the node name
 * from between the first '(' and the last ')' of the given text. Callers may set Arguments before
 * Execute, which passes the host, the name and the arguments to the app's ExecuteNodeForObject.
 */
using System;

using Dalvidex.DalvidexUtils;

namespace Dalvidex.Ui.Common
{
    public class CDalvidexExecuteNodeAction : CDalvidexUiAction
    {
        protected Dalvidex.Runtime.Core.CDalvidexDataObject m_host = null;
        protected String m_strNodeName;
        protected Object[] m_args;
        protected CDalvidexWrtAppBase m_uiapp;
        //--------------------------------------------------------
        public CDalvidexExecuteNodeAction(Dalvidex.Runtime.Core.CDalvidexDataObject Host, String NodeName, CDalvidexWrtAppBase UiApp)
        {
            m_host = Host;
            m_uiapp = UiApp;
            //Extract the node name between the parentheses
            int nStart;
            // If either parenthesis is missing, the constructor returns early and the node name
            // stays unset, so Execute does nothing. Example: "Run(MyNode)" gives nStart 3, nEnd 10
            // and Substring(4, 6), which is "MyNode". LastIndexOf keeps nested text, so "A(B(c))"
            // yields "B(c)".
            if (-1 == (nStart = NodeName.IndexOf("(", StringComparison.Ordinal)))
                return;
            int nEnd;
            if (-1 == (nEnd = NodeName.LastIndexOf(")", StringComparison.Ordinal)))
                return;
            m_strNodeName = NodeName.Substring(nStart + 1, nEnd - nStart - 1);
        }
        //--------------------------------------------------------
        public Object[] Arguments
        {
            get
            {
                return m_args;
            }
            set
            {
                m_args = value;
            }
        }
        //-------------------------------------------------------------------
        public override void Execute()
        {
            //Execute the node
            if (!CStringUtils.IsEmptyString(m_strNodeName))
                m_uiapp.ExecuteNodeForObject(m_host, m_strNodeName, m_args, null);
        }
        //-------------------------------------------------------------------
    }
}
