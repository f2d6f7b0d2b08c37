namespace WeldaNex
{
    /// <summary>
    /// Connection kinds numbered 1 to 5, with -1 for an unknown kind.
    /// </summary>
    public enum DalvidexConnectionType
    {
        DALVIDEX_NATIVE_CONN = 1,
        DALVIDEX_OLEDB_CONN = 2,
        DALVIDEX_ODBC_CONN = 3,
        DALVIDEX_SQL_CONN = 4,
        DALVIDEX_SQLITE_CONN = 5,
        DALVIDEX_UNKNOWN_CONN = -1
    }
}
