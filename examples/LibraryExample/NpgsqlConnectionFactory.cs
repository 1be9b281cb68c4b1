using System.Data;
using System.Data.Common;
using Drarano.Core.Interfaces;
using Npgsql;

namespace LibraryExample;

/// <summary>
/// The PostgreSQL provider that this example hands to DataAccess.
/// </summary>
public class NpgsqlConnectionFactory : IDbConnectionFactory
{
    /// <summary>
    /// Connections and commands are created without being opened or disposed here, so the caller
    /// owns both.
    /// </summary>
    public IDbConnection Connection(string connectionString) => new NpgsqlConnection(connectionString);

    public DbConnection ConnectionWithAsync(string connectionString) => new NpgsqlConnection(connectionString);

    /// <summary>
    /// The casts accept only Npgsql objects; a connection or command from another provider throws
    /// InvalidCastException.
    /// </summary>
    public IDbCommand Command(string sql, IDbConnection connection) => new NpgsqlCommand(sql, (NpgsqlConnection)connection);

    public DbCommand Command(string sql, DbConnection connection) => new NpgsqlCommand(sql, (NpgsqlConnection)connection);

    public IDbDataAdapter DataAdapter(IDbCommand command) => new NpgsqlDataAdapter((NpgsqlCommand)command);

    public IDbDataAdapter DataAdapter() => new NpgsqlDataAdapter();
}
