/*
 * Lets the script runtime read and assign a host object's property as if it were a variable,
 * turning each access into an Invoke on the owner. The stored Parameters serve plain reads and
 * writes; the indexed forms use the index list they are given instead, and CIndexedEvaluator keeps
 * such a list to repeat the access later.
 */
using System;
using ParserLib;
using ParserLib.Interfaces;

namespace Dalvidex.Runtime.Scripting
{
    /// <summary>
    /// The assignment target for a property of a host object: reads go to
    /// Owner.Invoke(property, PROPERTY_GET, Parameters) and writes to
    /// Owner.Invoke(property, PROPERTY_SET, Parameters followed by the value).
    /// </summary>
    public class CDalvidexVBSPropertyManager : IRuntimePropertyManager
    {
        private string m_strProperty;
        private IRuntimeObject m_owner;
        private IScriptRuntime m_runtime;
        private IRuntimeTypeInfo m_typeInfo;
        private object[] m_params;

        public CDalvidexVBSPropertyManager(string PropertyName, IRuntimeObject Owner, IScriptRuntime Runtime, IRuntimeTypeInfo TypeInfo)
        {
            m_strProperty = PropertyName;
            m_owner = Owner;
            m_runtime = Runtime;
            m_typeInfo = TypeInfo;
        }

        public object[] Parameters { get { return m_params; } set { m_params = value; } }

        public IRuntimeTypeInfo TypeInfo { get { return m_typeInfo; } }

        public string Name { get { return m_strProperty; } }

        public bool IsArray { get { return false; } }

        public int[] Dimensions { get { return null; } }

        public object[] Contents { get { return null; } }

        /// <summary>
        /// Nothing is cached: each read calls the owner again.
        /// </summary>
        public object Value { get { return m_owner.Invoke(m_strProperty, InvokeType.INVOKE_TYPE_PROPERTY_GET, m_params); } }

        public object GetValue(int[] IndexList)
        {
            return m_owner.Invoke(m_strProperty, InvokeType.INVOKE_TYPE_PROPERTY_GET, Join(IndexList, null, false));
        }

        public void AssignValue(object Value)
        {
            m_owner.Invoke(m_strProperty, InvokeType.INVOKE_TYPE_PROPERTY_SET, Join(m_params, Value, true));
        }

        public void AssignValue(object Value, int[] IndexList)
        {
            m_owner.Invoke(m_strProperty, InvokeType.INVOKE_TYPE_PROPERTY_SET, Join(IndexList, Value, true));
        }

        public IArrayEvaluator GetEvaluator(int[] IndexList)
        {
            return new CIndexedEvaluator(this, IndexList);
        }

        /// <summary>
        /// Copies Head into a new object array and appends Value when AddValue is set; with Head
        /// [2, "x"] and Value 5 the result is [2, "x", 5], and a null Head gives just [5].
        /// </summary>
        private static object[] Join(Array Head, object Value, bool AddValue)
        {
            int n = Head == null ? 0 : Head.Length;
            var res = new object[n + (AddValue ? 1 : 0)];
            // Array.GetValue lets an int[] index list be copied as boxed objects.
            for (int i = 0; i < n; i++)
                res[i] = Head.GetValue(i);
            if (AddValue) res[n] = Value;
            return res;
        }

        /// <summary>
        /// Holds one index list and routes its reads and writes back to the owning manager's
        /// indexed methods.
        /// </summary>
        private class CIndexedEvaluator : IArrayEvaluator
        {
            private CDalvidexVBSPropertyManager m_owner;
            private int[] m_index;

            public CIndexedEvaluator(CDalvidexVBSPropertyManager Owner, int[] Index)
            {
                m_owner = Owner;
                m_index = Index;
            }

            public object Value { get { return m_owner.GetValue(m_index); } }

            public void AssignValue(object Value)
            {
                m_owner.AssignValue(Value, m_index);
            }
        }
    }
}
