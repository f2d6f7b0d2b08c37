using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

using Dalvidex.DalvidexUtils;

namespace Dalvidex.Ui.Common.Controls
{
	public abstract class CDalvidexUiXamlControl : CDalvidexUiXamlControlBase
	{
		/// <summary>
		/// An IDalvidexFramePage that references the first-level Frame this array is connected
		/// to.
		/// </summary>
		protected IDalvidexFramePage m_ownerPage;

        public CDalvidexUiXamlControl(CDalvidexWrtAppBase UiApp) : base(UiApp)
        {
        }

        /// <summary>
        /// An IDalvidexFramePage that references the first-level Frame this array is connected
        /// to.
        /// </summary>
        public IDalvidexFramePage Ownerpage
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_ownerPage;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => m_ownerPage = value;
        }

        /// <summary>
        /// Check the Layout.IsDisabled property in our owner Form and all owner forms.
        /// </summary>
        public bool IsOwnerDisabled
        {
            get
            {
                IDalvidexFramePage frame = m_ownerPage;
                bool ret = false;

                // Walks from the owner page up the ParentFrame chain, so any disabled ancestor
                // makes the result true. With no owner page the result is false.
                while( frame != null )
                {
                    ret |= frame.Layout.IsDisabled;
                    frame = frame.ParentFrame;
                }

                return ret;
            }
        }

        public virtual CDalvidexLinkResolverItem LinkResolver
        {
            get
            {
                // No link resolver by default; subclasses override to supply one.
                return null;
            }
        }

        public override async Task Unload()
        {
            await base.Unload();

            // Cleared after the base unload completes.
            m_ownerPage = null;
        }

        public override string ToString()
        {
            string res = base.ToString();

            // The property name is appended only when set, giving for example "<base text>
            // [Amount]".
            if( !CStringUtils.IsEmptyString( m_strPropName ) )
                res += " [" + m_strPropName + "]";

            return res;
        }
    }
}
