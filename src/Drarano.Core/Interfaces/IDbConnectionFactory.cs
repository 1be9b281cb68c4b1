using System.Data;
using System.Data.Common;

namespace Drarano.Core.Interfaces
{
    /// <summary>
    /// Creates the provider's ADO.NET objects for DataAccess; its caller hands in the provider.
    /// </summary>
    public interface IDbConnectionFactory
    {
        IDbConnection Connection(string connectionString);
        DbConnection ConnectionWithAsync(string connectionString);
        IDbCommand Command(string sql, IDbConnection connection);
        DbCommand Command(string sql, DbConnection connection);
        IDbDataAdapter DataAdapter(IDbCommand command);
        IDbDataAdapter DataAdapter();
    }
}
