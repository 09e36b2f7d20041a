/*
 * Reuses the benefits report machinery for expense reports by deriving from
 * BenefitsReportProperties and overriding every member that reads data or names the report.
 * FullReportName maps each expense report name onto a benefits report definition, so both families
 * share layouts. ReportDataSource always uses this class's own GetRowData, so the base's
 * tax-return path is never reached. The row query matches the base's transaction query, except
 * that it reads the Expenses column and can narrow the result to one employee.
 */
using System.Collections.Generic;
using Microsoft.Reporting.WinForms;
using System.Data;
using System.Data.SqlClient;
using Iris.PTP.Core;
using Iris.PTP.DBHelper;

namespace TEReportServer
{
    class ExpensesReportProperties : BenefitsReportProperties
    {
        public ExpensesReportProperties(ReportServerTracer tracer, Dictionary<string, string> dictionary)
            : base(tracer, dictionary, null)
        {
        }

        #region overrides
        /// <summary>
        /// Builds the company, date-range and title parameters like the base, but sends no
        /// PageBreak parameter.
        /// </summary>
        public override List<ReportParameter> ReportParameters()
        {
            var reportParams = new List<ReportParameter>();
            reportParams.Add(new ReportParameter("CompanyName", CompanyName));

            if (AllDates)
            {
                reportParams.Add(new ReportParameter("DateRange", "All dates"));
            }
            else
            {
                reportParams.Add(new ReportParameter("DateRange", string.Format("From {0} To {1}", DateRangeStart.ToShortDateString(), DateRangeEnd.ToShortDateString())));
            }

            reportParams.Add(new ReportParameter("ReportTitle", ReportTitle));

            return reportParams;
        }

        /// <summary>
        /// Unknown names give an empty title; "emptotal" shares its key with the benefits report
        /// but gets its own expenses heading.
        /// </summary>
        public override string ReportTitle
        {
            get
            {
                string title = string.Empty;

                switch (ReportName)
                {
                    case "exptotal":
                        title = "Expenses - Total Only";
                        break;
                    case "expemp":
                        title = "Expenses by Employee";
                        break;
                    case "expemptr":
                        title = "Expenses by Employee and Transaction";
                        break;
                    case "emptotal":
                        title = "Employees - Expenses Totals Only";
                        break;
                    case "empexp":
                        title = "Employee by Expenses";
                        break;
                    case "empexptr":
                        title = "Employee by Expenses and Transaction";
                        break;
                }

                return title;
            }
        }

        /// <summary>
        /// Picks the report definition file by mapping each expense name to the benefits layout of
        /// the same shape; for example, "expemp" gives
        /// "TEReportServer.BenefitsReports.benemp.rdlc". An unlisted name leaves the middle part
        /// empty, giving "TEReportServer.BenefitsReports..rdlc". The chosen name is logged on every
        /// read of the property.
        /// </summary>
        public override string FullReportName
        {
            get
            {
                var reportName  = string.Empty;

                switch (ReportName)
                {
                    case "exptotal" :
                      reportName = "bentotal";
                        break;
                    case "expemp":
                        reportName = "benemp";
                        break;
                    case "expemptr":
                        reportName = "benemptr";
                        break;
                    case "emptotal":
                        reportName = "emptotal";
                        break;
                    case "empexp":
                        reportName = "empben";
                        break;
                    case "empexptr":
                        reportName = "empbentr";
                        break;                
                }

                var fileName = string.Format("TEReportServer.BenefitsReports.{0}.rdlc", reportName);
                Tracer.AddInfo("Selected report = " + fileName);
                return fileName;
            }
        }

        /// <summary>
        /// Always returns the per-transaction rows from this class's GetRowData, whatever
        /// ReportName is.
        /// </summary>
        public override ReportDataSource ReportDataSource()
        {
            return new ReportDataSource("ReportDataSource", GetRowData());
        }

        #endregion

        /// <summary>
        /// Title and company in brackets, as in the base.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} [{1}]", ReportTitle, CompanyName);
        }

        /// <summary>
        /// The base's GetRowData is private, so this class has its own copy returning the same row
        /// type. Benefits fills the IN list and GetDepartmentsSQLCondition adds its text to the
        /// WHERE clause; the date and employee filters are appended after it.
        /// </summary>
        private List<BenefitsDataRow> GetRowData()
        {
            var rows = new List<BenefitsDataRow>();
            using (var sqlCommand = new SqlCommand())
            {
                using (_con = new SqlConnection(DatabaseHelper.GetDatabaseConnectionString(PTPProduct.MVESuite)))
                {
                    sqlCommand.Connection = _con;
                    // Column 2 is [Transaction].Expenses here instead of Cash, so each row's Cash
                    // property ends up as expenses plus notional; the other column positions match
                    // the base query.
                    sqlCommand.CommandText = string.Format("Select isnull(Employee.Surname,'') + ', ' + isnull(Employee.Forename1,'') + isnull(Employee.Forename2,'')  AS FullName, Expense.Description, [Transaction].Expenses, [Transaction].[Date], [Transaction].Description, [Employee].[WorksNumber], [Transaction].Type, [Transaction].EmployeeId, [Transaction].Notional, [Transaction].ID FROM ([Transaction] LEFT JOIN Expense ON [Transaction].Type = Expense.Type) INNER JOIN Employee ON [Transaction].EmployeeId = Employee.Id WHERE [Transaction].Type IN ({0}) {1} AND Employee.CompanyId= @CompanyId", Benefits, GetDepartmentsSQLCondition);
                    sqlCommand.Parameters.AddWithValue("CompanyId", CompanyId);

                    if (!AllDates)
                    {
                        sqlCommand.CommandText += " AND [Transaction].[Date] BETWEEN @DateStart AND @DateEnd";
                        sqlCommand.Parameters.Add("DateStart", SqlDbType.Date).Value = DateRangeStart;
                        sqlCommand.Parameters.Add("DateEnd", SqlDbType.Date).Value = DateRangeEnd;
                    }

                    // The employee filter applies only when EmployeeNo is non-empty; it compares
                    // the EmployeeId column with EmployeeNo, sent as a VarChar sized to the
                    // string's length.
                    if (!string.IsNullOrEmpty(EmployeeNo))
                    {
                        sqlCommand.CommandText += " AND [Transaction].[EmployeeId] = @EmployeeNo";
                        sqlCommand.Parameters.Add("EmployeeNo", SqlDbType.VarChar, EmployeeNo.Length).Value = EmployeeNo;
                    }

                    _con.Open();
                    using (var myReader = sqlCommand.ExecuteReader())
                    {
                        while (myReader.Read())
                        {
                            // Cash is Expenses plus Notional, so 60 and 0 give 60; the Notional
                            // property stays zero.
                            var row = new BenefitsDataRow
                            {
                                FullName = GetDBStringValue(myReader, 0),
                                Description = GetDBStringValue(myReader, 1),
                                Cash = GetDBDecimalValue(myReader, 2) + GetDBDecimalValue(myReader, 8),
                                TransactionDate = GetDBDateValue(myReader, 3),
                                TransactionDescription = GetDBStringValue(myReader, 4),
                                WorkNumber = GetDBStringValue(myReader, 5),
                                TransactionType = GetDBStringValue(myReader, 6),
                                EmployeeId = GetDBIntValue(myReader, 7),
                                TransactionId = GetDBIntValue(myReader, 9)
                            };

                            rows.Add(row);

                        }
                    }
                }
            }

            // Logs the count even when no rows came back.
            Tracer.AddInfo(string.Format("{0} rows returned from query", rows.Count));
            return rows;
        }
    }
}
