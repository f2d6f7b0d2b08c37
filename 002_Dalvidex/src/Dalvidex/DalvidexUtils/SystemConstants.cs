namespace Dalvidex.DalvidexUtils
{
    /// <summary>
    /// Node and attribute names of the dbms definition file (root node "xonedbms").
    /// </summary>
    public static class SystemConstants
    {
        public const string KXONE_XMLAPPCLASSNODE_NAME = "appclass";        //node holding the application class
        public const string KXONE_XMLCLASSPROG_ID_ATTR = "progid";          //attribute of appclass with the application ProgId
        public const string KXONE_XMLCONNECTION_ALIAS_ATTR = "alias";       //attribute naming a <conn> connection
    }
}
