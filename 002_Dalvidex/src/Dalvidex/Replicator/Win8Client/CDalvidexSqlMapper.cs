/*
 * Builds the replication field mapping from the Rl table, where each row links a source table and
 * field (T1.F1) to a target table and field (T2.F2). Initialize starts a background task that
 * waits for the database, reads all rows by ascending ID and optionally probes each pair. It files
 * each pair under the lowercased source table and takes an MD5 over all names as ContentsHash.
 * Initialize returns before this ends, so callers poll IsReady and then InitFailed before using
 * GetTableMapping or ContentsHash. RowIdField must be set before Initialize(true).
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Dalvidex;
using Dalvidex.DalvidexUtils;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;
using Dalvidex.Replication.Common;
using Dalvidex.Tasks.Core;
using WeldaNex;

namespace Dalvidex.Replicator.Win8Client
{
    // Clase que implementa el sistema de mapeo de datos. Lee la tabla RL
    // de la BD y guarda todos los campos.
    public class CDalvidexSqlMapper
    {
        // Nombre del campo que usaremos como ROWID universal.
        private string m_strRowIdField;
        
        // Lista de los mapeos que se han hecho.
        // La clave de esta colección es el nombre de la tabla origen
        // en minúsculas.
        private Dictionary<string, CDalvidexTableMapping> m_lstMappings;
        /// <summary>
        /// Plain copy of one Rl row's ID and four names. The load collects these in a list and
        /// works on the copies after the reader is closed.
        /// </summary>
        private struct RlItem {
            public long id;
            public string T1;
            public string F1;
            public string T2;
            public string F2;
        }

        // Acceso a la base de datos.
        private CDalvidexReplicationDatabase m_database;

        /// <summary>
        /// Base64 of the MD5 over the Rl names. It is assigned only when a background load finishes
        /// without error, so it is null until the first successful load.
        /// </summary>
        private string m_strContentsHash;
        /// <summary>
        /// Set false when Initialize starts and true when its task ends, whether the load succeeded
        /// or failed. Read together with m_bInitFailed, the states are (false, false) loading,
        /// (true, false) loaded and (true, true) failed.
        /// </summary>
        private bool m_bIsReady;
        /// <summary>
        /// Set true only in the task's catch, always in the same statement as m_bIsReady.
        /// </summary>
        private bool m_bInitFailed;

        // Constructor
        public CDalvidexSqlMapper(CDalvidexReplicationDatabase Database)
        {
            // Starts empty, so GetTableMapping called before any Initialize returns null instead
            // of failing on a missing dictionary.
            m_lstMappings = new Dictionary<string, CDalvidexTableMapping>();

            // Guardar la base de datos.
            if ((m_database = Database) == null)
                throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_DATA_ERROR,
                    "Error creando los mapeos. Falta la base de datos.",
                    null);
        }

        // Nombre del campo ROW ID
        public string RowIdField
        {
            // Only ValidateTableField reads this value, placing it in the WHERE clause of its
            // probe query. With Initialize(false) this class never uses it.
            get { return m_strRowIdField; }
            set { m_strRowIdField = value; }
        }

        // Suma MD5 en base64
        public string ContentsHash
        {
            get { return m_strContentsHash; }
        }

        // Sistema listo
        public bool IsReady
        {
            // True does not mean success, because a failed load sets it too. Check InitFailed as
            // well.
            get { return m_bIsReady; }
        }

        public bool InitFailed
        {
            get { return m_bInitFailed; }
        }

        // Cargar los mapeos de la tabla mediante los datos de la tabla RL.
        // El método recibe un FALSE o un TRUE como único parámetro. Si el parámetro
        // recibido es TRUE, este método valida la combinación de T1.F1 así como
        // la de T2.F2 para asegurarse de que existen y que funciona el sistema.

        public bool Initialize(bool TestRl)
        {
            // Cargar los mapeos desde el R/L de la base de datos.
            DbDataReader rs = null;
            // The background lambda captures this variable. It holds the Rl query text first and
            // then each error message built inside the task.
            string strCmd = null;

            // Guards only the synchronous setup. Exceptions inside the task below are caught
            // within the task and never reach this catch.
            try
            {
                long nLastRlID = 0;
                // MD5 is computed through the WinRT HashAlgorithmProvider. The hash object is fed
                // once, after all rows, with the whole buffer collected in ms.
                HashAlgorithmProvider hashAlg = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5);
                CryptographicHash hash = hashAlg.CreateHash();
                // Collects the name bytes of every row in Rl order, growing by
                // len(T1)+len(F1)+len(T2)+len(F2) per row.
                MemoryStream ms = new MemoryStream();

                // Iniciar los mapeos.
                m_lstMappings = new Dictionary<string, CDalvidexTableMapping>();
                // Both flags are reset before the task starts, so a caller polling right after
                // Initialize sees (false, false) until the task ends. The line above has already
                // dropped the previous mappings.
                m_bIsReady = false;
                m_bInitFailed = false;

                // Preparar un task para ejecutar la operación.
                Task.Run(() =>
                {
                    // Every exception in this block, including each RPLR_MAP_ERROR thrown below,
                    // lands in the catch at the bottom of the task. That catch only sets the flags
                    // and keeps no exception object.
                    try
                    {
                        // Esperar a que la base de datos esté en marcha.
                        while (m_database.State != DalvidexTaskState.Running)
                            m_database.Sleep(5);

                        // ORDER BY ID fixes the row order, which matters because the hash is taken
                        // over the names in that order. A null reader is logged and turned into an
                        // exception that marks the load as failed.
                        if ((rs = m_database.CreateRecordset(strCmd = "SELECT * FROM Rl ORDER BY ID")) == null)
                        {

                            if (m_database.LogLevel > 0)
                                m_database.LogOperation(string.Format("DB:<{0}> Error al abrir la tabla RL. SQL:<{1}>", m_database.License, strCmd),
                                    "CDalvidexSqlMapper::Initialize");

                            throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_DATA_ERROR,
                                    "Error de ejecución de comando",
                                    "Ha ocurrido un error ejecutando el comando '" + strCmd + "'");
                        }

                        // Primero leer todos los items. No podemos realizar mapeos mientras
                        // el rs del RL está abierto.

                        var lstItems = new List<RlItem>();

                        // Every row is read completely before any mapping starts. The column
                        // positions are looked up by name on each row.
                        while (rs.Read())
                        {
                            var Item = new RlItem
                            {
                                id = rs.GetInt64(rs.GetOrdinal("ID")),
                                T1 = rs.GetString(rs.GetOrdinal("T1")),
                                F1 = rs.GetString(rs.GetOrdinal("F1")),
                                T2 = rs.GetString(rs.GetOrdinal("T2")),
                                F2 = rs.GetString(rs.GetOrdinal("F2"))
                            };

                            lstItems.Add(Item);
                        }

                        // The reader is released before the loop below, which may run
                        // ValidateTableField queries against the same database.
                        rs.Close();
                        rs.Dispose();
                        rs = null;

                        // Aqui ejecutamos el mapeo.
                        foreach (var rlItem in lstItems)
                        {
                            // Rows are handled in ascending ID order. The first row that fails a
                            // check stops the whole load. Mappings filed for earlier rows stay in
                            // the dictionary while the flags report failure.
                            long nRlID = rlItem.id;
                            string strT1 = rlItem.T1;

                            // A T1 that CStringUtils.IsEmptyString reports empty aborts the load.
                            // The same pattern repeats for F1, T2 and F2, each logging the row ID
                            // when LogLevel is above zero.
                            if (CStringUtils.IsEmptyString(strT1))
                            {
                                strCmd = string.Format("DB:<{0}> Registro {1} del RL. Falta T1.",
                                    m_database.License,
                                    nRlID);

                                if (m_database.LogLevel > 0)
                                    m_database.LogOperation(strCmd,
                                        "CDalvidexSqlMapper::Initialize");
                                throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_MAP_ERROR,
                                    "Error cargando los mapeos de la base de datos",
                                    strCmd);
                            }

                            string strF1 = rlItem.F1;

                            if (CStringUtils.IsEmptyString(strF1))
                            {
                                strCmd = string.Format("DB:<{0}> Registro {1} del RL. Falta F1.",
                                    m_database.License,
                                    nRlID);

                                if (m_database.LogLevel > 0)
                                    m_database.LogOperation(strCmd,
                                        "CDalvidexSqlMapper::Initialize");
                                throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_MAP_ERROR,
                                    "Error cargando los mapeos de la base de datos",
                                    strCmd);
                            }

                            string strT2 = rlItem.T2;

                            if (CStringUtils.IsEmptyString(strT2))
                            {
                                strCmd = string.Format("DB:<{0}> Registro {1} del RL. Falta T2.",
                                    m_database.License,
                                    nRlID);

                                if (m_database.LogLevel > 0)
                                    m_database.LogOperation(strCmd,
                                        "CDalvidexSqlMapper::Initialize");
                                throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_MAP_ERROR,
                                    "Error cargando los mapeos de la base de datos",
                                    strCmd);
                            }

                            string strF2 = rlItem.F2;

                            if (CStringUtils.IsEmptyString(strF2))
                            {
                                strCmd = string.Format("DB:<{0}> Registro {1} del RL. Falta F2.",
                                    m_database.License,
                                    nRlID);

                                if (m_database.LogLevel > 0)
                                    m_database.LogOperation(strCmd,
                                        "CDalvidexSqlMapper::Initialize");
                                throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_MAP_ERROR,
                                    "Error cargando los mapeos de la base de datos",
                                    strCmd);
                            }

                            // With TestRl true, both ends are probed before mapping, so a row
                            // naming a table or field the probe cannot query fails the load. With
                            // false, the names are filed without any database check.
                            if (TestRl)
                            {
                                if (!this.ValidateTableField(strT1, strF1))
                                {
                                    strCmd = string.Format("DB:<{0}> Registro {1} del RL. La combinación {2}.{3} no es del todo correcta.",
                                        m_database.License,
                                        nRlID,
                                        strT1,
                                        strF1);

                                    if (m_database.LogLevel > 0)
                                        m_database.LogOperation(strCmd,
                                            "CDalvidexSqlMapper::Initialize");
                                    throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_MAP_ERROR,
                                        "Error cargando los mapeos de la base de datos",
                                        strCmd);
                                }

                                if (!this.ValidateTableField(strT2, strF2))
                                {
                                    strCmd = string.Format("DB:<{0}> Registro {1} del RL. La combinación {2}.{3} no es del todo correcta.",
                                        m_database.License,
                                        nRlID,
                                        strT2,
                                        strF2);

                                    if (m_database.LogLevel > 0)
                                        m_database.LogOperation(strCmd,
                                            "CDalvidexSqlMapper::Initialize");
                                    throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_MAP_ERROR,
                                        "Error cargando los mapeos de la base de datos",
                                        strCmd);
                                }
                            }

                            // Four arguments resolve to the four-parameter overload, which passes
                            // a null Condition on to the five-parameter MapField.
                            this.MapField(strT1, strF1, strT2, strF2);

                            // Guardar los nombres de tabla en minúsculas para facilitar
                            // la generación del checksum.
                            byte[] aData = new byte[strT1.Length];
                            CStringUtils.CopyAsBytes(strT1.ToLower(), aData, 0);
                            ms.Write(aData, 0, aData.Length);

                            aData = new byte[strF1.Length];
                            CStringUtils.CopyAsBytes(strF1, aData, 0);
                            ms.Write(aData, 0, aData.Length);

                            aData = new byte[strT2.Length];
                            CStringUtils.CopyAsBytes(strT2.ToLower(), aData, 0);
                            ms.Write(aData, 0, aData.Length);

                            aData = new byte[strF2.Length];
                            CStringUtils.CopyAsBytes(strF2, aData, 0);
                            ms.Write(aData, 0, aData.Length);

                            nLastRlID = nRlID;
                        }

                        // Actualizar el valor MD5.
                        // Convertir el contenido de la memoria a IBuffer.
                        {
                            // The hash covers all rows in one call. With an empty Rl table, ms is
                            // empty and the hash is taken over zero bytes, and the load still ends
                            // as ready with no mappings.
                            byte[] md5 = ms.ToArray();
                            hash.Append(CryptographicBuffer.CreateFromByteArray(md5));

                            byte[] hashBytes = null;
                            IBuffer hashBuffer = hash.GetValueAndReset();
                            CryptographicBuffer.CopyToByteArray(hashBuffer, out hashBytes);

                            // MD5 yields 16 bytes, which Base64 encodes as 24 characters ending in
                            // "==".
                            m_strContentsHash = Convert.ToBase64String(hashBytes);
                        }

                        m_bIsReady = true;
                    }
                    catch (Exception)
                    {
                        // Marks the load as finished and failed in one step. The exception is
                        // dropped here, so only messages logged before the throw record the cause.
                        m_bIsReady = m_bInitFailed = true;
                    }
                });
                
                // Returns true as soon as the task is started. The return value says nothing about
                // the outcome of the load, which only IsReady and InitFailed report.
                return true;
            }
            catch (Exception e)
            {
                // Anotar el mensaje en el log.
                if (m_database.LogLevel > 0)
                    m_database.LogOperation(string.Format("DB:<{0}> Error inicializando los mapeos de la base de datos. {1}",
                            m_database.License,
                            e.Message),
                        "CDalvidexSqlMapper::Initialize");

                // Only setup failures that happen before the task starts reach this point. They
                // are logged and rethrown as RPLR_DATA_ERROR carrying the original message.
                throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_DATA_ERROR,
                        e.Message,
                        "Error inicializando los mapeos en la base de datos.");
            }
        }

        // Implementar el mapeo de campos y tablas.
        // Todos los campos y tablas deben existir en la base de datos.
        private void MapField(string Table1, string Field1,
            string Table2, string Field2, string Condition = null)
        {
            try
            {
                CDalvidexTableMapping tableMap = null;
                // The lowercased source table name is the key, so Rl rows naming Clientes and
                // CLIENTES feed the same CDalvidexTableMapping. Field names keep their case there,
                // because that dictionary uses the default case-sensitive comparer.
                string strTable = Table1.ToLower();

                // Buscar si ya existe este mapeo.
                if (!m_lstMappings.ContainsKey(strTable))
                {
                    // The first row for a table creates its mapping object. Later rows for the
                    // same table add fields to that object.
                    tableMap = new CDalvidexTableMapping();
                    m_lstMappings[strTable] = tableMap;
                }
                else
                    tableMap = m_lstMappings[strTable];

                // Anotar el campo en el mapeo.
                tableMap.AddFieldMapping(Field1, Table2, Field2, Condition);
            }
            catch (CDalvidexReplicationException) { throw; }
            catch (Exception e)
            {
                // Replication exceptions from AddFieldMapping pass through unchanged above. Any
                // other failure is logged with the table and field names and rethrown as
                // RPLR_MAP_ERROR.
                string strMsg = string.Format(
                    "DB:<{0}> Error creando el mapeo para {1}.{2} ->{3}{4}",
                        m_database.License,
                        Table1, Field1, Table2, Field2);

                // Guardar en el log.
                if (m_database.LogLevel > 0)
                    m_database.LogOperation(strMsg,
                        "CDalvidexSqlMapper::MapField");

                throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_MAP_ERROR,
                    e.Message,
                    strMsg);
            }
        }

        /// <summary>
        /// Shape used by Initialize. It only adds a null condition.
        /// </summary>
        private void MapField(string Table1, string Field1,
            string Table2, string Field2)
        {
            this.MapField(Table1, Field1, Table2, Field2, null);
        }

        // Revisar si la tabla y el campo existen y podemos realizar el acceso.
        private bool ValidateTableField(string Table, string Field)
        {
            // Builds the probe query from the names as given. For example, Table Clientes, Field
            // Nombre and RowIdField RID give SELECT Nombre FROM Clientes WHERE
            // RID='ROWID-PA-PROBAR'. The result depends on the query running, not on it returning
            // rows.
            string strCmd = string.Format("SELECT {0} FROM {1} WHERE {2}='ROWID-PA-PROBAR'",
                Field,
                Table,
                m_strRowIdField);

            DbDataReader rs = null;

            // Ejecutar el comando. Si ocurre algún problema, devolveremos
            // falso instantáneamente.
            try
            {
                // A null data holder counts as invalid. A non-null one counts as valid without
                // anything being read from it.
                if ((rs = m_database.CreateDataHolder(strCmd, 1)) == null)
                    return false;

                return true;
            }
            catch (CDalvidexReplicationException) { throw; }
            catch (Exception e)
            {
                // Replication exceptions propagate and fail the whole load. Any other exception
                // from the query makes the pair invalid, and its message is discarded.
                string strMsg = e.Message;

                return false;
            }
        }

        // Devolver solamente los datos de mapeo para una tabla.
        public CDalvidexTableMapping GetTableMapping(string TableName)
        {
            try
            {
                // Devolver la instancia de mapeo para esta tabla.
                // No se crea una nueva instancia. Si no existe la tabla
                // mapping... null
                string str = TableName.ToLower();
                // The name is lowercased to match the keys MapField stores, so
                // GetTableMapping("CLIENTES") finds the mapping filed from a Clientes row. A table
                // with no Rl rows gives null.
                if (!m_lstMappings.ContainsKey(str))
                    return null;

                return m_lstMappings[str];
            }
            catch (Exception e)
            {
                // A null TableName fails at ToLower and comes out as RPLR_MAP_ERROR rather than a
                // bare NullReferenceException.
                throw new CDalvidexReplicationException(ReplicationErrorCodes.RPLR_MAP_ERROR,
                    e.Message,
                    "Error obteniendo el mapeo para la tabla '" + TableName + "'");
            }

        }
    }

}
