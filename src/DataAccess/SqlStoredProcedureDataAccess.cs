using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace DIYPointBankREST.DataAccess
{
    /// <summary>
    /// Reads records of T through the stored procedure "&lt;T's class name&gt;_List" on the
    /// "CommerceFulfillment" connection; each column fills the property of the same name.
    /// </summary>
    public class SqlStoredProcedureDataAccess<T> : IDataAccess<T> where T : class, new()
    {
        private readonly ConnectionStringSettings connectionSettings = ConfigurationManager.ConnectionStrings["CommerceFulfillment"];

        /// <summary>
        /// Each filter becomes the procedure parameter "@key"; a null value is sent as NULL.
        /// </summary>
        public Collection<T> List(Dictionary<string, object> filters)
        {
            DbProviderFactory factory = DbProviderFactories.GetFactory(connectionSettings.ProviderName);
            Collection<T> items = new Collection<T>();

            using (DbConnection connection = factory.CreateConnection())
            using (DbCommand command = connection.CreateCommand())
            {
                connection.ConnectionString = connectionSettings.ConnectionString;
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = typeof(T).Name + "_List";

                foreach (var filter in filters)
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = "@" + filter.Key;
                    parameter.Value = filter.Value ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }

                connection.Open();
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        T item = new T();
                        for (int column = 0; column < reader.FieldCount; column++)
                        {
                            var property = typeof(T).GetProperty(reader.GetName(column));
                            if (property != null && !reader.IsDBNull(column))
                            {
                                property.SetValue(item, Convert.ChangeType(reader.GetValue(column), property.PropertyType));
                            }
                        }
                        items.Add(item);
                    }
                }
            }

            return items;
        }

        // No job reads single records or writes them, so there are no stored procedures for these.
        public T Get(long id)
        {
            throw new NotSupportedException();
        }

        public T Insert(T newItem)
        {
            throw new NotSupportedException();
        }

        public void Update(T updatedItem, string[] modifiedPropertyNames)
        {
            throw new NotSupportedException();
        }

        public void Delete(long id)
        {
            throw new NotSupportedException();
        }
    }
}
