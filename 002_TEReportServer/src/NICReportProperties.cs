/*
 * Builds the data and parameters for a Class 1A NIC report for one company and date range.
 * GetRowData selects positive-cash transactions of a fixed set of types and computes NIC for each
 * row at NICRate. Type 'H' rows are kept only when the employee's summed outstanding loan balances
 * exceed 10000, and type 'G' rows get their Option00 fetched. BuildNotificationMessages then
 * applies the van caps per employee and writes a notification onto the affected rows. The viewer
 * or printer reads the result through ReportDataSource and ReportParameters, and the company and
 * date values come from ReportPropertiesBase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Reporting.WinForms;
using Iris.PTP.Core;
using Iris.PTP.DBHelper;
using System.Data.SqlClient;
using System.Data;

namespace TEReportServer
{
    public class NICReportProperties : ReportPropertiesBase
    {
        public NICReportProperties(ReportServerTracer tracer, Dictionary<String, String> dictionary)
            : base(tracer, dictionary)
        {
        }

        /// <summary>
        /// The report receives only the company name and the title computed by ReportTitle.
        /// </summary>
        public override List<ReportParameter> ReportParameters()
        {
            return new List<ReportParameter>() 
            {
                new ReportParameter("CompanyName", CompanyName),
                new ReportParameter("ReportTitle", ReportTitle)
            };
        }

        /// <summary>
        /// Each call runs the queries again. The name "ReportDataSource" must match the data set
        /// name used by the embedded report.
        /// </summary>
        public override ReportDataSource ReportDataSource()
        {
            return new ReportDataSource("ReportDataSource", GetRowData());
        }

        public override string ReportTitle
        {
            get
            {
                // Uses the start year and the end year, so a range from 2019 to 2020 gives "Class
                // 1A NIC for 2019/2020".
                return String.Format("Class 1A NIC for {0}/{1}", DateRangeStart.Year, DateRangeEnd.Year);
            }
        }

        /// <summary>
        /// Returns one NICDataRow per selected transaction that is not filtered out, with
        /// Notification filled in afterwards by BuildNotificationMessages.
        /// </summary>
        private List<NICDataRow> GetRowData()
        {
            List<NICDataRow> data = new List<NICDataRow>();

            // This text is placed directly inside the SQL IN list, so each code must stay quoted
            // and separated by commas.
            string categories = "'A', 'D', 'F', 'G', 'H', 'I', 'J', 'K' ,'L', 'M1', 'M2', 'M3', 'M4', 'M5', 'M6'";

            // A range ending before 2001, for example one ending in 2000, narrows the selection to
            // the single type 'F'.
            if (DateRangeEnd.Year < 2001)
                categories = "'F'";

            using (SqlCommand cmd = new SqlCommand())
            {
                // The open connection is kept in the inherited _con field and is disposed when
                // this block ends.
                using (_con = new SqlConnection(DatabaseHelper.GetDatabaseConnectionString(PTPProduct.TaxEfficiency)))
                {
                    cmd.Connection = _con;
                    // The LEFT JOIN keeps transactions that have no Expense row, leaving
                    // Description NULL. The INNER JOIN drops transactions whose employee is not
                    // found. Only rows with Cash > 0 are selected.
                    cmd.CommandText = String.Format("Select isnull(Employee.Surname,'') + ', ' + isnull(Employee.Forename1,'') + isnull(Employee.Forename2,'')  AS FullName, Expense.Description, [Transaction].Cash, [Transaction].Type, [Transaction].EmployeeId, [Transaction].ID " +
                                                    "FROM ([Transaction] LEFT JOIN Expense ON [Transaction].Type = Expense.Type) INNER JOIN Employee ON [Transaction].EmployeeId = Employee.Id " +
                                                    "WHERE [Transaction].Type IN ({0}) AND ([Transaction].[Date] BETWEEN @DateStart AND @DateEnd) AND [Transaction].Cash>0 AND Employee.CompanyId=@CompanyId", categories);

                    // SqlDbType.Date drops the time part, and BETWEEN includes both ends, so
                    // transactions on the start date and on the end date are selected.
                    cmd.Parameters.Add("DateStart", SqlDbType.Date).Value = DateRangeStart;
                    cmd.Parameters.Add("DateEnd", SqlDbType.Date).Value = DateRangeEnd;
                    cmd.Parameters.AddWithValue("CompanyId", CompanyId);

                    _con.Open();

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            NICDataRow row = new NICDataRow()
                            {
                                FullName = GetDBStringValue(reader, 0),
                                Description = GetDBStringValue(reader, 1),
                                Cash = GetDBDecimalValue(reader, 2),
                                TransactionType = GetDBStringValue(reader, 3),
                                EmployeeId = GetDBIntValue(reader, 4),
                                TransactionId = GetDBIntValue(reader, 5)
                            };

                            // Decimal.Round uses banker's rounding by default. With Cash 1000 and
                            // NICRate 13.8 the result is 138.00, and a raw value of 0.125 rounds
                            // to 0.12.
                            row.NIC = Decimal.Round((row.Cash * (NICRate / 100)), 2);

                            // The van cap in BuildNotificationMessages reads Option00 of van rows.
                            if (row.TransactionType == "G")
                                row.Option00 = GetVanOption00(row.TransactionId);
                            
                            // add if not 'H' type (loans) or total outstanding exceeds 10000
                            if (row.TransactionType == "H")
                            {
                                // This runs one extra query for every 'H' row, so an employee with
                                // several loan rows is checked once per row.
                                if (DoesTotalOutstandingExceedLimit(row.EmployeeId))
                                    data.Add(row);
                            }
                            else
                                data.Add(row);
                        }
                    }
                }
            }

            // This must run after all rows are loaded, because it groups the rows by employee and
            // needs every van row of that employee.
            BuildNotificationMessages(data);

            Tracer.AddInfo(String.Format("{0} rows returned from query", data.Count));
            return data;
        }

        /// <summary>
        /// Returns true only when the sum is strictly greater than 10000, so a total of exactly
        /// 10000 gives false.
        /// </summary>
        private bool DoesTotalOutstandingExceedLimit(int employeeID)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                using (SqlConnection con = new SqlConnection(DatabaseHelper.GetDatabaseConnectionString(PTPProduct.TaxEfficiency)))
                {
                    cmd.Connection = con;
                    // The five loan balance columns are each summed over the employee's 'H'
                    // transactions in the date range. An aggregate without GROUP BY returns one
                    // row, so Read normally succeeds even when nothing matches.
                    cmd.CommandText = "Select sum(Interest.Loan1_BalanceOutstanding), sum(Interest.Loan2_BalanceOutstanding), sum(Interest.Loan3_BalanceOutstanding), sum(Interest.Loan4_BalanceOutstanding), sum(Interest.Loan5_BalanceOutstanding) " +
                                        "FROM [Interest] LEFT JOIN [Transaction] ON [Transaction].[WorkSheetId] = [Interest].[Id] AND [Transaction].[EmployeeId] = [Interest].[EmployeeId] " +
                                        "WHERE [Transaction].Type = 'H' AND ([Transaction].[Date] BETWEEN @DateStart AND @DateEnd) AND [Transaction].EmployeeId = @EmployeeId";

                    cmd.Parameters.Add("DateStart", SqlDbType.Date).Value = DateRangeStart;
                    cmd.Parameters.Add("DateEnd", SqlDbType.Date).Value = DateRangeEnd;
                    cmd.Parameters.Add("EmployeeId", SqlDbType.Int).Value = employeeID;

                    con.Open();

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {

                            decimal total = 0;

                            // Adds the five column sums, for example 4000 + 3000 + 3500 + 0 + 0 =
                            // 10500, which exceeds the limit.
                            for (int i = 0; i < 5; ++i)
                                total += GetDBDecimalValue(reader, i);

                            return total > 10000;

                        }
                        else
                            return false;
                    }
                }
            }
        }

        /// <summary>
        /// Option00 of the van transaction, 0 when it has none.
        /// </summary>
        private int GetVanOption00(int transactionID)
        {
            // This runs while GetRowData's reader is still open on _con, so it opens a connection
            // of its own instead of reusing that one.
            using (SqlCommand cmd = new SqlCommand())
            {
                using (SqlConnection con = new SqlConnection(DatabaseHelper.GetDatabaseConnectionString(PTPProduct.TaxEfficiency)))
                {
                    cmd.Connection = con;
                    cmd.CommandText = "Select [Transaction].Option00 FROM [Transaction] WHERE [Transaction].ID = @TransactionId";
                    cmd.Parameters.Add("TransactionId", SqlDbType.Int).Value = transactionID;

                    con.Open();

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        return reader.Read() ? GetDBIntValue(reader, 0) : 0;
                    }
                }
            }
        }

        // This function changes the notification message if necessary, taking into account 
        // lower and upper van limits
        public void BuildNotificationMessages(List<NICDataRow> data)
        {
            try
            {
                // Nothing is changed unless both van limits are positive.
                if (this.VanUpperLimit > 0 && this.VanLowerLimit > 0)
                {
                    // Each group holds all the selected rows of one employee, so the cap is judged
                    // on that employee's van total.
                    foreach (var group in data.GroupBy(x => x.EmployeeId).ToList())
                    {
                        // Only 'G' rows whose Option00 is positive count towards totalVans. Rows
                        // of other types keep Option00 at 0.
                        var vans = group.Where(x => x.TransactionType.Equals("G") && x.Option00 > 0).ToList();
                        decimal totalVans = vans.Sum(x => x.Cash);

                        // Stays 0 when no cap applies, and then the employee's rows are left
                        // unchanged.
                        decimal limit = 0;

                        // no point continuing for this employee if there are no van
                        if (totalVans > 0)
                        {
                            // apply upper limit if any of the vans qualify
                            if (vans.Any(x => x.Option00 > 1))
                            {
                                // When any van has Option00 > 1, only the upper limit is tested.
                                // With an upper limit of 3000, a van total of 2000 gets no cap,
                                // and the lower limit is not tried for that employee.
                                if (totalVans > this.VanUpperLimit)
                                    limit = this.VanUpperLimit;
                            }
                            else if (totalVans > this.VanLowerLimit)
                                limit = this.VanLowerLimit;

                            // Example with every van at Option00 = 1, a lower limit of 1500 and a
                            // van total of 2000: limit becomes 1500 and a message is built.
                            if (limit > 0)
                            {
                                string fmt = "£#,###,##0.00";

                                // The NIC in the message is worked out on the capped amount in the
                                // same way as each row's NIC, so 1500 at a NICRate of 13.8 gives
                                // 207.00.
                                decimal nic = Decimal.Round((limit * (NICRate / 100)), 2);

                                string message = string.Format("Vans including fuel where provided benefit restricted to cap of {0} on the P11D/P11D(b) and Class 1A NIC to {1} on P11D(b)", limit.ToString(fmt), nic.ToString(fmt));

                                // For ReportName "nice" every row of the employee gets the
                                // message. For any other report name only the qualifying van rows
                                // get it.
                                if (this.ReportName.Equals("nice"))
                                    group.ToList().ForEach(x => x.Notification = message);
                                else
                                    vans.ForEach(x => x.Notification = message);
                            }
                        }
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Used as the viewer window's caption. It shows only the end year, for example "Class 1A
        /// NIC for 2020 [company]".
        /// </summary>
        public override string ToString()
        {
            return String.Format("Class 1A NIC for {0} [{1}]", DateRangeEnd.Year, CompanyName);
        }
    }

    /// <summary>
    /// Holds one report row. Cash, TransactionType, EmployeeId and TransactionId come from the
    /// query, NIC is computed, Option00 is set only for 'G' rows, and Notification is set by
    /// BuildNotificationMessages.
    /// </summary>
    public class NICDataRow
    {
        public String FullName { get; set; }
        public String Description {get; set; }
        public decimal Cash {get; set;}
        public decimal NIC {get; set;}
        public String TransactionType { get; set; }
        public int EmployeeId { get; set; }
        public int TransactionId { get; set; }
        public String Notification { get; set; }
        public int Option00 { get; set; }
    }
}
