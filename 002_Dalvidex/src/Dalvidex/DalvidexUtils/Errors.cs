namespace Dalvidex.DalvidexUtils
{
    /// <summary>
    /// Application error codes set through CDalvidexApplication.Error.
    /// </summary>
    public enum Errors
    {
        errServerGeneralError = 255     //replication failed (the replication protocol's RPLR_GENERAL_ERROR)
    }
}
