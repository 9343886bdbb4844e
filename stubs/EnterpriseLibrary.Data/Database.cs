// Stand-in for Microsoft.Practices.EnterpriseLibrary.Data, which the NuGet registry here does not
// serve: only the members the services call, handing the work on to ADO.NET through the provider
// that the connection string names. The default database comes from the dataConfiguration
// section's defaultDatabase, as the real library reads it, so one web.config serves both.
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    /// <summary>
    /// In this stub an empty or missing defaultDatabase is passed straight on as a name, and the
    /// lookup below then throws ConfigurationErrorsException.
    /// </summary>
    public static class DatabaseFactory
    {
        public static Database CreateDatabase()
        {
            var settings = (Configuration.DatabaseSettings)ConfigurationManager.GetSection("dataConfiguration");
            return CreateDatabase(settings.DefaultDatabase);
        }

        public static Database CreateDatabase(string name)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
            if (settings == null)
                throw new ConfigurationErrorsException("No connection string named '" + name + "'.");
            return new Database(settings.ConnectionString, DbProviderFactories.GetFactory(settings.ProviderName));
        }
    }

    /// <summary>
    /// Concrete here and built directly by the factory, whereas the library's Database is abstract,
    /// with a protected constructor of this same shape, and is used through a derived database
    /// class.
    /// </summary>
    public class Database
    {
        private readonly string connectionString;
        private readonly DbProviderFactory factory;

        public Database(string connectionString, DbProviderFactory factory)
        {
            this.connectionString = connectionString;
            this.factory = factory;
        }

        /// <summary>
        /// An empty or null query is passed on unchecked in this stub; the library throws
        /// ArgumentException for it, as it does for an empty stored procedure name.
        /// </summary>
        public DbCommand GetSqlStringCommand(string query)
        {
            return CreateCommand(query, CommandType.Text);
        }

        public DbCommand GetStoredProcCommand(string storedProcedureName)
        {
            return CreateCommand(storedProcedureName, CommandType.StoredProcedure);
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = dbType;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            using (DbConnection connection = Open(command))
            {
                DbDataAdapter adapter = factory.CreateDataAdapter();
                adapter.SelectCommand = command;
                DataSet dataSet = new DataSet();
                adapter.Fill(dataSet);
                return dataSet;
            }
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            using (DbConnection connection = Open(command))
                return command.ExecuteNonQuery();
        }

        private DbCommand CreateCommand(string text, CommandType type)
        {
            DbCommand command = factory.CreateCommand();
            command.CommandText = text;
            command.CommandType = type;
            return command;
        }

        private DbConnection Open(DbCommand command)
        {
            DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = connectionString;
            connection.Open();
            command.Connection = connection;
            return connection;
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Data.Configuration
{
    public class DatabaseSettings : ConfigurationSection
    {
        [ConfigurationProperty("defaultDatabase")]
        public string DefaultDatabase
        {
            get { return (string)this["defaultDatabase"]; }
        }
    }
}
