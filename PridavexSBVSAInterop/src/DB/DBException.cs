using System;

namespace Pridavex.SB.VSAInterop.DB
{
    /// <summary>
    /// A failure of the server's database.
    /// </summary>
    public class DBException : Exception
    {
        public DBException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
