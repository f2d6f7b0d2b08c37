using System;

namespace Dalvidex.Replication.Common
{
    // Excepción que utilizaremos cuando encontremos un error en el proceso de
    // replicación.
    public class CReplicationException : Exception
    {
        // Mensaje del replicador.
        private string m_strRplMessage;

        // Código del error que ha provocado la excepción.
        private ReplicationErrorCodes m_nCode;

        // Constructor.
        public CReplicationException(ReplicationErrorCodes Code, string Msg, string RplMessage) : base(Msg)
        {
            m_strRplMessage = RplMessage;
            m_nCode = Code;
        }

        /// <summary>
        /// Code and RplMessage are fixed at construction. Msg becomes Exception.Message, and
        /// RplMessage keeps the replicator's own text apart from it.
        /// </summary>
        public ReplicationErrorCodes Code
        {
            get { return m_nCode; }
        }

        // Mensaje generado por el replicador.
        public string RplMessage
        {
            get { return m_strRplMessage; }
        }
    }
}
