namespace Dalvidex.DataServerUtils
{
    /// <summary>
    /// JSON property names used in command and result objects. DataRows, FieldNames, DataTypes and
    /// Eof match the literals read by CDalvidexDataServerRowData; Client and Compress match those set
    /// by ReadCommand.
    /// </summary>
    public class CDalvidexDataTags
    {
        public const string Database = "Database";
        public const string Connection = "Connection";
        public const string Command = "Command";
        public const string Result = "Result";
        public const string Message = "Message";
        public const string Sentence = "Sentence";
        public const string DataRows = "DataRows";
        public const string FieldNames = "FieldNames";
        public const string DataTypes = "DataTypes";
        public const string Eof = "Eof";
        public const string MaxRows = "MaxRows";
        public const string Offset = "Offset";
        public const string RowsAffected = "RowsAffected";
        public const string Client = "Client";
        public const string Compress = "Compress";
        public const string Replicate = "Replicate";
        public const string LastInsertedId = "LastInsertedId";
    }
}
