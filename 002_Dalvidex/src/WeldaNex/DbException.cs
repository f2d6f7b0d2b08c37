using System;

namespace WeldaNex
{
    /// <summary>
    /// An error of the driver layer, with the code the database or the driver gave.
    /// </summary>
    public class DbException : Exception
    {
        public int ErrorCode { get; }

        public DbException(int ErrorCode, string Message) : base(Message)
        {
            this.ErrorCode = ErrorCode;
        }

        public DbException(int ErrorCode, string Message, Exception Inner) : base(Message, Inner)
        {
            this.ErrorCode = ErrorCode;
        }
    } // DbException
}
