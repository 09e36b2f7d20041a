using System.Configuration;
using Iris.PTP.Core;

namespace Iris.PTP.Core
{
    public enum PTPProduct
    {
        MVESuite,
        TaxEfficiency
    }
}

namespace Iris.PTP.DBHelper
{
    public static class DatabaseHelper
    {
        /// <summary>
        /// The connection string that App.config names after the product.
        /// </summary>
        public static string GetDatabaseConnectionString(PTPProduct product)
        {
            return ConfigurationManager.ConnectionStrings[product.ToString()].ConnectionString;
        }
    }
}
