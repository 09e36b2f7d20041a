/*
 * Builds the data and parameters for a report of transactions filtered by one payment type code,
 * which is held in CustomVar. GetRowData selects the company's transactions whose types are in
 * Benefits, adds the department condition, and filters by date range unless AllDates is set.
 * ReportTitle maps the code to a heading that is used both as a report parameter and in ToString.
 */
using System;
using Microsoft.Reporting.WinForms;
using System.Collections.Generic;
using System.Linq;
using Iris.PTP.DBHelper;
using Iris.PTP.Core;
using System.Data.SqlClient;
using System.Data;


namespace TEReportServer
{
    public class PaymentTypeProperties : ReportPropertiesBase
    {
        public PaymentTypeProperties(ReportServerTracer tracer, Dictionary<String, String> dictionary)
            : base(tracer, dictionary)
        {
        }

        /// <summary>
        /// The report receives four values: the company name, a date range text, the page break
        /// flag as text, and the title.
        /// </summary>
        public override List<ReportParameter> ReportParameters()
        {
            List<ReportParameter> parameters = new List<ReportParameter>();
            parameters.Add(new ReportParameter("CompanyName", CompanyName));

            // The date text uses the current culture's short date format, for example "From
            // 06/04/2020 To 05/04/2021".
            if (AllDates)
                parameters.Add(new ReportParameter("DateRange", "All dates"));
            else
                parameters.Add(new ReportParameter("DateRange", String.Format("From {0} To {1}", DateRangeStart.ToShortDateString(), DateRangeEnd.ToShortDateString())));

            // The flag is passed as its ToString text, because report parameters here are built
            // from strings.
            parameters.Add(new ReportParameter("PageBreak", InsertPageBreaks.ToString()));
            parameters.Add(new ReportParameter("ReportTitle", ReportTitle));

            return parameters;
        }

        public override ReportDataSource ReportDataSource()
        {
            // The name "ReportDataSource" must match the data set name used by the embedded
            // report, and each call runs the query again.
            return new ReportDataSource("ReportDataSource", GetRowData());
        }

        public override string ReportTitle
        {
            get
            {
                string title = string.Empty;

                // Only these six codes produce a title. Any other value, including null, leaves
                // the title empty.
                switch (CustomVar)
                {
                    case "B":
                        title = "Payrolled benefits and expenses";
                        break;
                    case "N":
                        title = "NonTaxable No Dispensation";
                        break;
                    case "D":
                        title = "Dispensation";
                        break;
                    case "P":
                        title = "PAYE Settlement Agreement";
                        break;
                    case "T":
                        title = "Taxable";
                        break;
                    case "S":
                        title = "Taxable and S336 et seq";
                        break;
                }

                return title;
            }
        }

        /// <summary>
        /// Returns one BenefitsDataRow per matching transaction, with no further filtering after
        /// the query.
        /// </summary>
        private List<BenefitsDataRow> GetRowData()
        {
            List<BenefitsDataRow> data = new List<BenefitsDataRow>();

            using (SqlCommand cmd = new SqlCommand())
            {
                using (_con = new SqlConnection(DatabaseHelper.GetDatabaseConnectionString(PTPProduct.TaxEfficiency)))
                {
                    cmd.Connection = _con;
                    // Benefits is placed inside the IN list as text. The department condition goes
                    // directly before "AND", so it must be empty or start with its own connective.
                    cmd.CommandText = String.Format("Select isnull(Employee.Surname,'') + ', ' + isnull(Employee.Forename1,'') + isnull(Employee.Forename2,'')  AS FullName, Expense.Description, [Transaction].Cash, [Transaction].[Date], [Transaction].Description, [Employee].[WorksNumber], [Transaction].Type, [Transaction].EmployeeId, [Transaction].Notional, [Transaction].ID " +
                                                    "FROM ([Transaction] left join Expense ON [Transaction].Type = Expense.Type) inner join Employee ON [Transaction].EmployeeId = Employee.Id " +
                                                    "WHERE [Transaction].Type IN ({0}) {1} AND [Transaction].PaymentType=@PaymentType AND Employee.CompanyId= @CompanyId", Benefits, GetDepartmentsSQLCondition);

                    // A null CustomVar is sent as DBNull. With the default ANSI_NULLS setting, "=
                    // NULL" matches no rows.
                    cmd.Parameters.AddWithValue("PaymentType", (object)CustomVar ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("CompanyId", CompanyId);

                    // The date filter is added at the end of the WHERE clause only when the range
                    // is in use, and the parameters are added along with it.
                    if (!AllDates)
                    {
                        cmd.CommandText += " AND [Transaction].[Date] BETWEEN @DateStart AND @DateEnd";
                        cmd.Parameters.Add("DateStart", SqlDbType.Date).Value = DateRangeStart;
                        cmd.Parameters.Add("DateEnd", SqlDbType.Date).Value = DateRangeEnd;
                    }

                    _con.Open();

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Cash is the transaction's Cash plus its Notional, so 50 and 20 give
                            // 70. Column 1 is the expense description and column 4 is the
                            // transaction's own description.
                            data.Add(new BenefitsDataRow()
                            {
                                FullName = GetDBStringValue(reader, 0),
                                Description = GetDBStringValue(reader, 1),
                                Cash = GetDBDecimalValue(reader, 2) + GetDBDecimalValue(reader, 8),
                                TransactionDate = GetDBDateValue(reader, 3),
                                TransactionDescription = GetDBStringValue(reader, 4),
                                WorkNumber = GetDBStringValue(reader, 5),
                                TransactionType = GetDBStringValue(reader, 6),
                                EmployeeId = GetDBIntValue(reader, 7),
                                TransactionId = GetDBIntValue(reader, 9)
                            });
                        }
                    }
                }
            }

            Tracer.AddInfo(String.Format("{0} rows returned from query", data.Count));
            return data;
        }

        public override string ToString()
        {
            // Used as the viewer window's caption, for example "Dispensation [company]".
            return String.Format("{0} [{1}]", ReportTitle, CompanyName);
        }
    }
}
