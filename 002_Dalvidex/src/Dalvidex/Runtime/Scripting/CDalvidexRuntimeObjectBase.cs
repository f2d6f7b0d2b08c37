/*
 * Dispatches script calls on a host object by name to delegates that a derived class registers,
 * and serves the type information and property managers the script runtime asks for. The base
 * constructor calls the two abstract fill methods, so a derived object's tables are filled as it
 * is built; Invoke, GetTypeInfo and GetPropertyManager only read them. The parameter checks turn a
 * wrong argument list into a CDalvidexScriptException that carries the runtime's current code
 * line.
 */
using System;
using System.Collections.Generic;
using Windows.UI.Core;
using ParserLib;
using ParserLib.Interfaces;

namespace Dalvidex.Runtime.Scripting
{
    /// <summary>
    /// Base of the script objects that publish their members through delegate tables. A call is
    /// looked up first in the instance table (m_delegates), then in the table a derived class
    /// shares between its instances (m_staticDelegates). Both are filled by the derived class
    /// from the constructor, through FillDelegatesList and FillTypeInfoList.
    /// </summary>
    public abstract class CDalvidexRuntimeObjectBase : IRuntimeObject, IDisposable
    {
        public delegate object InternalFunction(string FunctionName, InvokeType FunctionType, object[] FunctionParams);
        /// <summary>
        /// The static form takes the object it is invoked on as Host, so one shared table can serve
        /// every instance.
        /// </summary>
        public delegate object InternalStaticFunction(IRuntimeObject Host, string FunctionName, InvokeType FunctionType, object[] FunctionParams);

        #region Members
        protected IScriptRuntime m_runtime;
        protected CoreDispatcher m_dispatcher;
        protected string m_strName;
        protected Dictionary<string, InternalFunction> m_delegates = new Dictionary<string, InternalFunction>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Not created here; it stays null unless a derived class assigns it, and Invoke allows for
        /// that.
        /// </summary>
        protected Dictionary<string, InternalStaticFunction> m_staticDelegates;
        protected Dictionary<string, CDalvidexVBSTypeInfoHolder> m_typeInfoList = new Dictionary<string, CDalvidexVBSTypeInfoHolder>(StringComparer.OrdinalIgnoreCase);
        private bool m_bDisposed;
        #endregion

        #region Constructors
        /// <summary>
        /// Dispatcher is a CoreDispatcher; some callers hand it on typed as object.
        /// </summary>
        protected CDalvidexRuntimeObjectBase(IScriptRuntime Runtime, object Dispatcher, string ObjectName)
        {
            m_runtime = Runtime;
            // Any other type, or null, leaves m_dispatcher null.
            m_dispatcher = Dispatcher as CoreDispatcher;
            m_strName = ObjectName;
            // These run from the base constructor, before the derived constructor's body, so they
            // can use derived fields set by initializers but not ones set in that body; the base
            // tables already exist because their initializers run first.
            FillDelegatesList();
            FillTypeInfoList();
        }
        #endregion

        #region Table filling
        protected abstract void FillDelegatesList();

        protected abstract void FillTypeInfoList();
        #endregion

        #region IRuntimeObject
        public string Name { get { return m_strName; } }

        public virtual string DefaultMethod { get { return string.Empty; } }

        public IRuntimeScope Scope { get { return m_runtime != null ? m_runtime.CurrentScope : null; } }

        public virtual object Invoke(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            InternalFunction fn;
            InternalStaticFunction sfn;

            // The instance table ignores case; a name found in both tables goes to the instance
            // delegate.
            if (m_delegates != null && m_delegates.TryGetValue(FunctionName, out fn))
                return fn(FunctionName, FunctionType, FunctionParams);
            if (m_staticDelegates != null && m_staticDelegates.TryGetValue(FunctionName, out sfn))
                return sfn(this, FunctionName, FunctionType, FunctionParams);
            throw new CDalvidexScriptException("VBS Runtime Error. Unknown method or property '" + FunctionName + "' in '" + m_strName + "'", -90101, CurrentLine);
        }

        public virtual IRuntimeTypeInfo GetTypeInfo(string ElementName)
        {
            CDalvidexVBSTypeInfoHolder ti;

            if (m_typeInfoList != null && m_typeInfoList.TryGetValue(ElementName, out ti))
                return ti;
            return null;
        }

        public virtual object GetPropertyManager(string PropertyName, object[] PropertyParams)
        {
            // An unknown property still gets a manager, with null type information; the call fails
            // only when its value is read or set through Invoke.
            var mgr = new CDalvidexVBSPropertyManager(PropertyName, this, m_runtime, GetTypeInfo(PropertyName));
            mgr.Parameters = PropertyParams;
            return mgr;
        }
        #endregion

        #region Parameter checks
        protected int CurrentLine { get { return m_runtime != null ? m_runtime.CurrentCodeLine : -1; } }

        protected void CheckNullParameters(string FunctionName, object[] FunctionParams)
        {
            if (FunctionParams == null)
                throw new CDalvidexScriptException("VBS Runtime Error. Expected parameters for '" + FunctionName + "'", -1, CurrentLine);
        }

        protected void CheckIncorrectParamCount(string FunctionName, object[] FunctionParams, int ExpectedCount)
        {
            CheckIncorrectParamCount(FunctionName, FunctionParams, ExpectedCount, ExpectedCount);
        }

        protected void CheckIncorrectParamCount(string FunctionName, object[] FunctionParams, int MinParams, int MaxParams)
        {
            // A null list counts as no arguments; with MinParams 1 and MaxParams 3, four arguments
            // or none throw.
            int n = FunctionParams == null ? 0 : FunctionParams.Length;
            if (n < MinParams || n > MaxParams)
                throw new CDalvidexScriptException("VBS Runtime Error. Incorrect number of parameters for '" + FunctionName + "'", -1, CurrentLine);
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            // A second Dispose does nothing.
            if (m_bDisposed) return;
            m_bDisposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the instance table is emptied, so afterwards Invoke reaches only the static
            // delegates and throws for every other name.
            if (disposing)
                m_delegates?.Clear();
        }
        #endregion
    }
}
