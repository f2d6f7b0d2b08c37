using System;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

using System.Collections.Generic;

using Dalvidex.Runtime.Scripting;

namespace Dalvidex.Runtime.Core
{
    /// <summary>
    ///  Базовый класс для всех типов представлений в базе
    /// </summary>
    public abstract class CDalvidexVisualLayout : IDisposable
    {
        protected CDalvidexDataLayout                   m_rootDocument;
        protected bool                              m_bReady;
        protected bool                              m_bError;
        protected EventWaitHandle                   m_ready;
        protected CDalvidexDataCollection               m_coll;
        protected int                               m_nMask;
        protected CDalvidexDataObject                   m_obj;
        protected string                            m_strColorViewField;
        protected List<string>                      m_lstSubjectFields;
        protected Dictionary<string, string>        m_lstLayoutVisualProps;

        public CDalvidexVisualLayout()
        {
            // Starts unsignalled, so Wait blocks until the event is set. As a manual-reset event
            // it stays set, and every later Wait returns at once.
            m_ready = new ManualResetEvent(false);
            m_lstSubjectFields = new List<string>();
            // The root layout is created with no property data. The Host setter is what later
            // gives it a host object.
            m_rootDocument = new CDalvidexDataLayout((CDalvidexPropData)null, true, false, false);
            m_lstLayoutVisualProps = new Dictionary<string, string>();
        }

        /// <summary>
        /// Коллекция, к которой осуществляется привязка
        /// </summary>
        ///
        public CDalvidexDataCollection OwnerCollection
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_coll;
            }
        }
        /// <summary>
        /// Маска доступа
        /// </summary>
        ///
        public int VisibilityMask
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_nMask;
            }
        }
        /// <summary>
        /// Готово
        /// </summary>
        ///
        public bool IsReady
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_bReady;
            }
        }
        /// <summary>
        /// Ошибки загрузки/компиляции
        /// </summary>
        ///
        public bool LoadErrors
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_bError;
            }
        }
        /// <summary>
        /// Осуществляет клонирование базового представления
        /// и возвращает новый объект, являющийся
        /// дочерним по отношению к базовому представлению
        /// для доступа по указанной маске.
        /// </summary>
        /// <param name="Mask">Маска доступа</param>
        public abstract CDalvidexVisualLayout Clone(int Mask);

        public abstract void CloneComplete();

        public abstract void Build(CDalvidexDataCollection coll, int mask);

        public abstract void Rebuild();

        public string ColorViewField
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_strColorViewField;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_strColorViewField = value;
            }
        }
        /// <summary>
        /// The name of the field holding when the item starts
        /// </summary>
        public string DateFromField { get; set; }
        /// <summary>
        /// The name of the field holding when the item ends
        /// </summary>
        public string DateToField   { get; set; }

        public List<string> SubjectFieldNames
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_lstSubjectFields;
            }
        }

        public CDalvidexDataLayout RootLayout
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_rootDocument;
            }
        }
        /// <summary>
        /// Объект, к которому осуществляется привязка
        /// </summary>
        ///
        public CDalvidexDataObject Host
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_obj;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // Assigns the host to both the root layout and this view in one statement, so the
                // two always refer to the same object.
                m_rootDocument.Host = m_obj = value;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddSubjectField(string FieldName)
        {
            // The check and the add run under one lock. Two threads adding the same name therefore
            // leave a single entry.
            lock (m_lstSubjectFields)
            {
                if (!m_lstSubjectFields.Contains(FieldName))
                    m_lstSubjectFields.Add(FieldName);
            }
        }
        /// <summary>
        /// Search a field layout by its name
        /// </summary>
        /// <param name="PropName">The name of the field</param>
        /// <returns>
        ///  Returns the layout or null if no layout is found
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public CDalvidexDataLayout FindFieldLayout(string PropName)
        {
            // Delegates to the root layout and returns null when no field of that name is found.
            return m_rootDocument.FindFieldLayout(PropName);
        }
        /// <summary>
        /// Ожидает завершения построения представления
        /// </summary>
        ///
        public bool Wait()
        {
            System.Diagnostics.Debug.Assert(m_ready != null);
            // Waits with no timeout. Must not be called after Dispose, which sets m_ready to null.
            return m_ready.WaitOne();
        }
        /// <summary>
        /// Dispose
        /// </summary>
        ///
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Dispose implementation
        /// </summary>
        ///<param name="disposing">Is object disposing</param>
        ///
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_ready != null)
                {
                    // Signals before disposing so that any thread blocked in Wait is released
                    // instead of waiting on a closed handle.
                    m_ready.Set();
                    m_ready.Dispose();
                }
                // A null handle marks the object as disposed, so a second Dispose call skips the
                // block above.
                m_ready = null;
            }
        }
    }
}
