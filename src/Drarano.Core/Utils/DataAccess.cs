/*
 * Runs SQL text and stored procedures through connections, commands and adapters made by an
 * injected IDbConnectionFactory, so that factory decides the database provider. Each call opens
 * its own connection from the stored connection string and disposes it before returning. Failures
 * caught inside the try blocks are logged and turned into null or false instead of being thrown.
 * Callers therefore cannot tell an error from an empty result or from zero affected rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using Drarano.Core.Interfaces;

namespace Drarano.Core.Utils
{
    public class DataAccess
    {
        /// <summary>
        /// logger object for logging
        /// </summary>
        private readonly ILogger log;

        /// <summary>
        /// Supplies every connection, command and adapter object used here.
        /// </summary>
        private readonly IDbConnectionFactory _dbConnectionFactory;

        /// <summary>
        /// Passed to the factory on each call, so every call gets its own new connection.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Constructor to create DataAccess object
        /// </summary>
        /// <param name="logger"></param>
        public DataAccess(ILogger logger, string connectionString, IDbConnectionFactory dbConnectionFactory)
        {
            log = logger;  
            _connectionString = connectionString;
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// This function is to execute the given SQL query and returning datatable as result
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public DataTable ExecuteDataTable(string sql)
        {
            // Connection creation sits outside the try, so a factory failure reaches the caller
            // instead of being logged.
            using (IDbConnection cn = _dbConnectionFactory.Connection(_connectionString))
            {
                try
                {
                    // The connection is not opened here; a standard DbDataAdapter opens a closed
                    // connection for Fill and closes it afterwards.
                    using (IDbCommand cmd = _dbConnectionFactory.Command(sql, cn))
                    {
                        cmd.CommandType = CommandType.Text;
                        // The timeout is in seconds. The ExecuteQuery methods set none and keep
                        // the provider default.
                        cmd.CommandTimeout = 120;
                        IDbDataAdapter adap = _dbConnectionFactory.DataAdapter(cmd);
                        DataSet ds = new DataSet();
                        adap.Fill(ds);                        
                        // A statement that returns no result set leaves Tables empty, so this
                        // index throws and the method ends in the catch with null.
                        return ds.Tables[0];
                    }
                    
                }
                catch (Exception e)
                {
                    log.Error("Exception in DataAccess - ExecuteDataTable : " , e);
                }
                return null;
            }
        }

        public bool ExecuteQuery(string sql)
        {
            using (IDbConnection cn = _dbConnectionFactory.Connection(_connectionString))
            {
                try
                {
                    cn.Open();
                    using (IDbCommand cmd = _dbConnectionFactory.Command(sql, cn))
                    {
                        cmd.CommandType = CommandType.Text;
                        int result = cmd.ExecuteNonQuery();
                        // ExecuteNonQuery reports affected rows. An UPDATE touching 3 rows gives 3
                        // and true, one matching nothing gives 0 and false, and statements without
                        // a row count usually give -1, which is also false.
                        if (result > 0)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }


                }
                catch (Exception ex)
                {
                    log.Error("Exception in DataAccess - ExecuteQuery : ", ex);
                    return false;
                }
            }
        }

        public async Task<bool> ExecuteQueryAsync(string sql)
        {
            // Same flow as ExecuteQuery, but it awaits opening and execution, which is why the
            // factory returns the DbConnection and DbCommand base types that carry the async
            // methods.
            using (DbConnection cn =  _dbConnectionFactory.ConnectionWithAsync(_connectionString))
            {
                try
                {
                    await cn.OpenAsync();
                    using (DbCommand cmd = _dbConnectionFactory.Command(sql, cn))
                    {
                        cmd.CommandType = CommandType.Text;
                        int result = await cmd.ExecuteNonQueryAsync();
                        if (result > 0)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }


                }
                catch (Exception ex)
                {
                    log.Error("Exception in DataAccess - ExecuteQuery : ", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Unlike the text overload, the try here also covers creating the connection, so every
        /// failure is logged and yields null.
        /// </summary>
        public DataTable ExecuteDataTable(string storedProcName, List<KeyValuePair<string, object>> parameters)
        {
            try
            {
                using (IDbConnection cn = _dbConnectionFactory.Connection(_connectionString))
                {
                    using (IDbCommand cmd = _dbConnectionFactory.Command(storedProcName, cn))
                    {
                        cmd.CommandTimeout = 120;
                        cmd.CommandType = CommandType.StoredProcedure;

                        // Parameters are added in list order, with names used exactly as given. A
                        // null list makes this loop throw, which is caught and returns null.
                        foreach (KeyValuePair<string, object> pair in parameters)
                        {
                            IDbDataParameter sqlPara = cmd.CreateParameter();                            
                            sqlPara.ParameterName = pair.Key;
                            sqlPara.Value = pair.Value;
                            cmd.Parameters.Add(sqlPara);
                        }
                        // The parameterless adapter gets the prepared command as its
                        // SelectCommand, so Fill runs the procedure with these parameters.
                        IDbDataAdapter dap = _dbConnectionFactory.DataAdapter();
                        dap.SelectCommand = cmd;
                        DataSet ds = new DataSet();
                        dap.Fill(ds);

                        // A procedure that returns no result set gives null here rather than
                        // throwing.
                        if (ds.Tables.Count > 0)
                        {
                            return ds.Tables[0];
                        }
                        return null;
                    }
                    
                }
            }
            catch (Exception e)
            {
                log.Error("[ExecuteDataTable] : " + e);

            }
            return null;
        }
    }
}
