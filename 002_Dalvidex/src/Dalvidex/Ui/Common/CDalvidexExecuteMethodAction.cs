/*
 * Wraps a call to a named method on a data object as a UI action. The constructor stores the host
 * and the method name, and Execute calls that method on the host with a null argument list.
 */
using System;

namespace Dalvidex.Ui.Common
{
    public class CDalvidexExecuteMethodAction : CDalvidexUiAction
    {
        /// <summary>
        /// The object whose method Execute runs. It is set once by the constructor and exposed
        /// read-only through Host.
        /// </summary>
        protected Dalvidex.Runtime.Core.CDalvidexDataObject m_host = null;
        protected String m_strMethodName;
        protected CDalvidexWrtAppBase m_uiapp;
        //--------------------------------------------------------
        public CDalvidexExecuteMethodAction(Dalvidex.Runtime.Core.CDalvidexDataObject Host, String MethodName, CDalvidexWrtAppBase UiApp)
        {
            m_host = Host;
            m_strMethodName = MethodName;
            m_uiapp = UiApp;
        }
        //--------------------------------------------------------
        public Dalvidex.Runtime.Core.CDalvidexDataObject Host
        {
            get 
            {
            	return m_host;
            }
        }
        //-------------------------------------------------------------------
        public override void Execute()
        {
            //Execute the method
            m_host.ExecuteMethod(m_strMethodName, null);
        }
        //-------------------------------------------------------------------
    }
}
