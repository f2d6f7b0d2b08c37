namespace Dalvidex.DalvidexUtils
{
    /// <summary>
    /// Error codes the connection drivers raise (the same numbers the generic connection data
    /// raises in RetrieveNumericKey).
    /// </summary>
    public enum CDalvidexErrorNumbers
    {
        CXN_ERROR_ID_RETRIEVING = -1999,          //the inserted row cannot be read back
        CXN_ERROR_CANNOT_DELETE_ID = -19887,      //the row without autonumeric key cannot be deleted
        CXN_ERROR_IDENTITY_RETRIEVING = -19899    //the key field is not an identity field
    }
}
