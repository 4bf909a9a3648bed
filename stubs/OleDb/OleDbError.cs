// Stand-in for the OLE DB message types that OleDbConnection.InfoMessage hands on (see
// OleDbConnection.cs): each PostgreSQL notice becomes one OleDbError.
using System.Collections;

namespace System.Data.OleDb
{
    public delegate void OleDbInfoMessageEventHandler(object sender, OleDbInfoMessageEventArgs e);

    public sealed class OleDbInfoMessageEventArgs : EventArgs
    {
        internal OleDbInfoMessageEventArgs(params OleDbError[] errors)
        {
            Errors = new OleDbErrorCollection(errors);
        }

        public OleDbErrorCollection Errors { get; }
    }

    /// <summary>
    /// Only enumerates, unlike System.Data.OleDb's collection, which also has Count and an indexer.
    /// </summary>
    public sealed class OleDbErrorCollection : IEnumerable
    {
        private readonly OleDbError[] errors;

        internal OleDbErrorCollection(OleDbError[] errors)
        {
            this.errors = errors;
        }

        public IEnumerator GetEnumerator() => errors.GetEnumerator();
    }

    public sealed class OleDbError
    {
        internal OleDbError(string message, int nativeError)
        {
            Message = message;
            NativeError = nativeError;
        }

        public string Message { get; }

        public int NativeError { get; }
    }
}
