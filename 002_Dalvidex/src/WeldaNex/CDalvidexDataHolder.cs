using Dalvidex.Runtime.Core.Connectors;

namespace WeldaNex
{
    /// <summary>
    /// A copy of up to CopyRows rows of a reader (all of them when CopyRows is 0 or less), placed
    /// on its first row. HasRows tells whether there is a current row, so callers read the first
    /// row at once and step on with Read.
    /// </summary>
    public class CDalvidexDataHolder : CDalvidexDisconnectedDataReader
    {
        public CDalvidexDataHolder(DbDataReader Source, int CopyRows)
        {
            LoadData(Source, CopyRows);
            Read();
        }

        public override bool HasRows => m_nCurrentRow >= 0 && m_nCurrentRow < m_rows.Count;
    } // CDalvidexDataHolder
}
