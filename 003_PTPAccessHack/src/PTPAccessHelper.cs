using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Text;

namespace Iris.PTP.Access32Hack
{
    public static class PTPAccessHelperFactory
    {
        public static readonly PTPAccessHelper Helper = new PTPAccessHelper();
    }

    /// <summary>
    /// Reads and writes the product's Access database (PRODUCT.mdb, table Licence) and the CAM issue
    /// data (IR_Contact.mdb, table CamIssue) in the data folder.
    /// </summary>
    public class PTPAccessHelper
    {
        public string GetLicenceClientIDFromAccessDB(string product, string datadir, StringBuilder errors)
        {
            return string.Join(Environment.NewLine, Query(ProductDB(product, datadir), "SELECT ClientID FROM Licence", errors));
        }

        public void UpdateLicenceClientIDInAccessDB(string product, string datadir, StringBuilder errors, string clientid)
        {
            Query(ProductDB(product, datadir), "UPDATE Licence SET ClientID = ?", errors, clientid);
        }

        public string GetAgentNameFromAccessDB(string product, string datadir, StringBuilder errors)
        {
            return string.Join(Environment.NewLine, Query(ProductDB(product, datadir), "SELECT AgentName FROM Licence", errors));
        }

        public string GetCamIssueDataFromAccessDB(string datadir, StringBuilder errors)
        {
            return string.Join(Environment.NewLine, Query(Path.Combine(datadir ?? string.Empty, "IR_Contact.mdb"), "SELECT * FROM CamIssue", errors));
        }

        static string ProductDB(string product, string datadir)
        {
            return Path.Combine(datadir ?? string.Empty, product + ".mdb");
        }

        /// <summary>
        /// Runs the statement on the database file and gives one line per row, its columns separated
        /// by tabs. A missing file or a failing statement adds its message to errors and gives no rows.
        /// </summary>
        static List<string> Query(string dbFile, string sql, StringBuilder errors, params string[] values)
        {
            var rows = new List<string>();
            if (!File.Exists(dbFile))
            {
                errors.AppendLine(string.Format("Database file not found: {0}", dbFile));
                return rows;
            }

            try
            {
                var format = ConfigurationManager.ConnectionStrings["AccessDB"].ConnectionString;
                using (var con = new OdbcConnection(string.Format(format, dbFile)))
                using (var cmd = new OdbcCommand(sql, con))
                {
                    foreach (var value in values)
                        cmd.Parameters.AddWithValue("?", (object)value ?? DBNull.Value);

                    con.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                            rows.Add(string.Join("\t", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i].ToString())));
                    }
                }
            }
            catch (Exception ex)
            {
                errors.AppendLine(ex.Message);
            }

            return rows;
        }
    }
}
