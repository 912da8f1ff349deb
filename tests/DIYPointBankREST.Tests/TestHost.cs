/*
 * Builds what a service call needs in these tests and checks what comes back. Data makes the
 * object passed to a call, carrying a bank name and the method data. Log captures what is written
 * to standard error during a call, and AssertStatus compares a returned status with an error
 * field. TestBank stores a bank under a fresh unique name and deletes it on disposal. A test
 * creates a TestBank in a using block, passes its Name to Data, and makes its calls before the
 * bank is disposed.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using MarsFramework.Entities;
using MySqlConnector;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Performance;
using Xunit;

// The tests share the database, the stand-in bank and the standard error they read logs from.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DIYPointBankREST.Tests
{
    /// <summary>What the platform does around a call: application data, an event, the data object.</summary>
    internal static class TestHost
    {
        /// <summary>
        /// Every call gets new transaction and event ids, so no two calls share them; the bank name
        /// is read back through the "DIYPointBankName" attribute.
        /// </summary>
        public static ImplementationDataObject Data(string bankName, object methodData)
        {
            return new ImplementationDataObject
            {
                MethodData = methodData,
                appData = new ApplicationData { Attributes = { ["DIYPointBankName"] = bankName, ["ProgramId"] = "P100" } },
                iEvent = new MMSEvent { TransactionID = Guid.NewGuid(), EventID = Guid.NewGuid(), ClientName = "tests" }
            };
        }

        /// <summary>Runs the call and returns what the platform's log received meanwhile.</summary>
        public static string Log(Action call)
        {
            var log = new StringWriter();
            TextWriter standardError = Console.Error;
            // The swap applies to every thread, so anything written to standard error while the
            // call runs, from any source, ends up in the returned text.
            Console.SetError(log);
            try
            {
                call();
            }
            finally
            {
                // Restoring in finally means a throwing call doesn't leave later output captured;
                // the exception still propagates and no log is returned.
                Console.SetError(standardError);
            }
            return log.ToString();
        }

        /// <summary>Asserts code and message of an ErrorFields "code|detail|message" value.</summary>
        public static void AssertStatus(string errorField, ServiceStatus status)
        {
            // For "404|x|Not found" this checks code 404 and message "Not found"; the middle part
            // is ignored, a value with fewer than three parts throws, and a non-numeric code makes
            // int.Parse throw.
            string[] parts = errorField.Split('|');
            Assert.Equal(int.Parse(parts[0]), status.StatusCode);
            Assert.Equal(parts[2], status.StatusMessage);
        }
    }

    /// <summary>A bank row and its attribute rows, stored for one test and removed after it.</summary>
    internal sealed class TestBank : IDisposable
    {
        /// <summary>
        /// A new GUID in "N" form per instance keeps each test's rows apart and is the key Dispose
        /// deletes by.
        /// </summary>
        public string Name { get; } = "test-" + Guid.NewGuid().ToString("N");

        public TestBank(string address, IEnumerable<KeyValuePair<string, string>> attributes, bool certificateRequired = false)
        {
            using (var connection = Open())
            {
                var bank = new MySqlCommand("INSERT INTO DIYPointBank (PointBankName, PointBankAddress, CertificateRequired) VALUES (@name, @address, @cert)", connection);
                bank.Parameters.AddWithValue("@name", Name);
                bank.Parameters.AddWithValue("@address", address);
                bank.Parameters.AddWithValue("@cert", certificateRequired);
                bank.ExecuteNonQuery();
                foreach (var attribute in attributes)
                {
                    var row = new MySqlCommand("INSERT INTO DIYPointBankAttributes (DIYPointBankId, AttributeName, Value) VALUES (@id, @attrName, @value)", connection);
                    // LastInsertedId of the bank insert ties each attribute row to that bank,
                    // which is why all inserts share one connection.
                    row.Parameters.AddWithValue("@id", bank.LastInsertedId);
                    row.Parameters.AddWithValue("@attrName", attribute.Key);
                    row.Parameters.AddWithValue("@value", attribute.Value);
                    row.ExecuteNonQuery();
                }
            }
        }

        public void Dispose()
        {
            using (var connection = Open())
            {
                var delete = new MySqlCommand("DELETE FROM DIYPointBank WHERE PointBankName = @name", connection);
                delete.Parameters.AddWithValue("@name", Name);
                delete.ExecuteNonQuery();
            }
        }

        private static MySqlConnection Open()
        {
            // Each call opens a new connection from the "CommerceFulfillment" connection string;
            // the caller disposes it.
            var connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["CommerceFulfillment"].ConnectionString);
            connection.Open();
            return connection;
        }
    }
}
