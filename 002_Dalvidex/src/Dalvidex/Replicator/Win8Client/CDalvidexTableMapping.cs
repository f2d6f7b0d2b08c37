using System;
using System.Collections.Generic;
using System.Dynamic;
using Dalvidex.Replication.Common;

namespace Dalvidex.Replicator.Win8Client
{
    /// <summary>
    /// Holds the mappings of one source table, keyed by source field name. Keys use the default
    /// case-sensitive comparer, unlike the lowercased table key in CDalvidexSqlMapper.
    /// </summary>
    public class CDalvidexTableMapping
    {
        private Dictionary<string, CDalvidexMapItem> m_lstMappings;

        // Constructor.
        public CDalvidexTableMapping()
        {
            m_lstMappings = new Dictionary<string,CDalvidexMapItem>();
        }

        /// <summary>
        /// This exposes the dictionary itself. Code that goes through it does not take the lock the
        /// methods below rely on.
        /// </summary>
        public Dictionary<string, CDalvidexMapItem> Mappings
        {
            get { return m_lstMappings; }
        }

        // Anotar un mapeo en la tabla.
        public void AddFieldMapping(string Field1, string Table2, string Field2, string Condition)
        {
            CDalvidexMapItem mapItem = null;
            try
            {
                // Asegurarse de que otro thread no está modificando la
                // colección.
                lock (m_lstMappings)
                {
                    // Buscar si ya existe un mapeo para este campo.
                    if (!m_lstMappings.ContainsKey(Field1))
                    {
                        // Crear una instancia de MapItem para incluir este nuevo
                        // mapeo.
                        mapItem = new CDalvidexMapItem(Table2, Field2, Condition);
                        m_lstMappings[Field1] = mapItem;
                    }
                    else
                    {
                        // Añadir los datos al mapeo existente.
                        mapItem = m_lstMappings[Field1];
                        // A repeated source field goes to SetMappingData on the existing item
                        // instead of replacing it. The item created first for that field stays in
                        // the dictionary.
                        mapItem.SetMappingData(Table2, Field2, Condition);
                    }
                }
            }
            catch (CDalvidexReplicationException) { throw; }
            catch (Exception e)
            {
                throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_MAP_ERROR, e.Message,
                    "Error creando los datos de mapeo para " + Table2 + "." + Field2);
            }
        }

        // Devolver el nombre del campo de una condición.
        public string GetConditionField(string FieldName)
        {
            CDalvidexMapItem Mi = null;

            lock (m_lstMappings)
            {
                // Revisar si el campo está incluido.
                if (m_lstMappings.ContainsKey(FieldName))
                {
                    // Si, obtener su CDalvidexMapItem y devolver lo que se pide.
                    Mi = m_lstMappings[FieldName];
                    return Mi.ConditionField;

                }

            }

            return null;
        }

        // Devolver el campo en el otro extremo del mapeo.
        public string GetMapField(string FieldName)
        {
            // An unmapped field gives the marker string "##NOLINK##", not null as the other
            // lookups do, so a null check will not catch it.
            CDalvidexMapItem Mi = null;

            lock (m_lstMappings)
            {
                // Revisar si el campo está incluido.
                if (m_lstMappings.ContainsKey(FieldName))
                {
                    // Si, obtener su CDalvidexMapItem y devolver lo que se pide.
                    Mi = m_lstMappings[FieldName];
                    return Mi.Field;
                }
            }

            // Si no lo tenemos mapeado, devolver la marca de campo sin enlace.
            return "##NOLINK##";
        }

        // Devolver el campo tomando en cuenta la condición.
        public string GetMapField(string FieldName, string Condition)
        {
            CDalvidexMapItem Mi = null;

            lock (m_lstMappings)
            {
                // Revisar si el campo está incluido.
                if (m_lstMappings.ContainsKey(FieldName))
                {
                    // Si, obtener su CDalvidexMapItem y devolver lo que se pide.
                    Mi = m_lstMappings[FieldName];
                    // How the condition is applied is up to CDalvidexMapItem.GetField. Here, an
                    // unmapped field gives null.
                    return Mi.GetField(Condition);
                }
            }

            return null;
        }


        // Devolver la tabla del otro extremo del mapeo.
        public string GetMapTable(string FieldName)
        {
            CDalvidexMapItem Mi = null;
            lock (m_lstMappings)
            {
                // Revisar si el campo está incluido.
                if (m_lstMappings.ContainsKey(FieldName))
                {
                    // Si, obtener su CDalvidexMapItem y devolver lo que se pide.
                    Mi = m_lstMappings[FieldName];
                    return Mi.Table;
                }
            }

            // Si no lo tenemos mapeado, devolver null.
            return null;
        }

        public string GetMapTable(string FieldName, string Condition)
        {
            CDalvidexMapItem Mi = null;

            lock (m_lstMappings)
            {
                // Revisar si el campo está incluido.
                if (m_lstMappings.ContainsKey(FieldName))
                {
                    // Si, obtener su CDalvidexMapItem y devolver lo que se pide.
                    Mi = m_lstMappings[FieldName];
                    return Mi.GetTable(Condition);
                }
            }

            return null;
        }

        // Averiguar si un campo tienen condiciones.
        // Si devolver falso es que el campo no existe.
        public bool HasConditions(string FieldName)
        {
            CDalvidexMapItem Mi = null;
            lock (m_lstMappings)
            {
                // Revisar si el campo está incluido.
                if (m_lstMappings.ContainsKey(FieldName))
                {
                    // Si, obtener su CDalvidexMapItem y devolver lo que se pide.
                    Mi = m_lstMappings[FieldName];
                    return Mi.HasConditions;
                }
            }

            // Returns false both for an unmapped field and for a mapped field without conditions;
            // IsMapped tells the two apart.
            return false;
        }


        // Determinar si un campo está incluido en el mapeo.
        // Solamente deberíamos llamar GetMapField cuando esté seguros de
        // que el campo está incluido.
        // Nota: Este método utiliza lock() para evitar acceso múltiple por
        // parte de diferentes threads.
        public bool IsMapped(string FieldName)
        {
            lock (m_lstMappings)
            {
                return m_lstMappings.ContainsKey(FieldName);
            }
        }
    }
}
