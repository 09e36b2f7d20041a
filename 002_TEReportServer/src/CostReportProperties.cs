/*
 * Builds the parameters and data for a cost report over one cost transaction type. GetRowData
 * reads the company's CostTransaction rows of the type held in Benefits, joined to employee,
 * category and expense. It also records the last row's expense description in _expenseDescription.
 * ReportTitle is built from that field, so ReportParameters shows the "Cost Incurred against"
 * title only when ReportDataSource has already run; before that the title is a single space.
 */
using System;
using System.Collections.Generic;
using Microsoft.Reporting.WinForms;
using System.Data;
using System.Data.SqlClient;
using Iris.PTP.Core;
using Iris.PTP.DBHelper;

namespace TEReportServer
{
    public class CostReportProperties : ReportPropertiesBase
    {
        /// <summary>
        /// Stays empty until GetRowData reads a row; after that it holds the description of the
        /// last row read.
        /// </summary>
        private string _expenseDescription = string.Empty;

        public CostReportProperties(ReportServerTracer tracer, Dictionary<string, string> dictionary)
            : base(tracer, dictionary, null)
        {
        }

        #region overrides
        /// <summary>
        /// Same company, date range and title parameters as the benefits report, without a
        /// page-break flag.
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

        public override ReportDataSource ReportDataSource()
        {
            return new ReportDataSource("ReportDataSource", GetRowData());
        }

        public override string ReportTitle 
        {
            get
            {
                string title =string.Empty;

                if(string.IsNullOrEmpty(_expenseDescription))
                {
                    title = " ";
                }
                else
                {
                    title ="Cost Incurred against " + _expenseDescription ;
                    
                }
                return title;
            }
        }

        private List<CostsDataRow> GetRowData()
        {
            var rows = new List<CostsDataRow>();
            using (var sqlCommand = new SqlCommand())
            {
                using (_con = new SqlConnection(DatabaseHelper.GetDatabaseConnectionString(PTPProduct.MVESuite)))
                {
                    sqlCommand.Connection = _con;
                    // Unlike the benefits queries, the type is a parameter compared with equality,
                    // so Benefits is taken as a single type code, and a null Benefits becomes an
                    // empty string. Inner joins drop transactions with no employee or category,
                    // while a missing Expense row leaves column 7 NULL.
                    sqlCommand.CommandText = string.Format("SELECT isnull(Employee.Surname,'') + ', ' + isnull(Employee.Forename1,'') + isnull(Employee.Forename2,'')  AS FullName, Employee.Id, CostTransaction.TransactionType, CostTransaction.CategoryId, Category.Description, CostTransaction.Amount,CostTransaction.Date, Expense.Description, Category.Reimbursement, CostTransaction.ID, CostTransaction.Description FROM ((CostTransaction LEFT JOIN Expense ON CostTransaction.TransactionType = Expense.Type) INNER JOIN Employee ON CostTransaction.EmployeeId = Employee.Id) INNER JOIN Category ON CostTransaction.CategoryId = Category.Id WHERE [CostTransaction].TransactionType = @TransactionType {0} AND Employee.CompanyId= @CompanyId ", GetDepartmentsSQLCondition);
                    sqlCommand.Parameters.AddWithValue("TransactionType", Benefits ?? string.Empty);
                    sqlCommand.Parameters.AddWithValue("CompanyId", CompanyId);

                    // Dates are filtered only when AllDates is off, with both ends inclusive.
                    if (!AllDates)
                    {
                        sqlCommand.CommandText += " AND [CostTransaction].[Date] BETWEEN @DateStart AND @DateEnd";
                        sqlCommand.Parameters.Add("DateStart", SqlDbType.Date).Value = DateRangeStart;
                        sqlCommand.Parameters.Add("DateEnd", SqlDbType.Date).Value = DateRangeEnd;
                    }

                    _con.Open();
                    using (var myReader = sqlCommand.ExecuteReader())
                    {
                        while (myReader.Read())
                        {
                            var row = new CostsDataRow
                            {
                                FullName = GetDBStringValue(myReader, 0),

                                TransactionType = GetDBStringValue(myReader, 2),
                                CategoryType = GetDBIntValue(myReader, 3),
                                CategoryDescription = GetDBStringValue(myReader, 4),
                                TransactionDate = GetDBDateValue(myReader, 6),
                                ExpenseDescription = GetDBStringValue(myReader, 7),
                                Reimbursement = GetDBBoolValue(myReader, 8),
                                WorkSheetId = GetDBIntValue(myReader, 9),
                                CategoryTransDescription = GetDBStringValue(myReader, 10)
                            };

                            // NameId joins the name and the employee id with no separator, so "S,
                            // F" with id 42 gives "S, F42", and employees sharing a name stay
                            // apart.
                            row.NameId = row.FullName + GetDBIntValue(myReader, 1);
                            // Reimbursement categories have the sign flipped, so 25.00 becomes
                            // -25.00.
                            row.Amount = row.Reimbursement ? decimal.Negate(GetDBDecimalValue(myReader, 5)) : GetDBDecimalValue(myReader, 5);
                            rows.Add(row);
                            // Overwritten on each row, so the title uses the last row's expense
                            // description.
                            _expenseDescription  = row.ExpenseDescription;
                        }
                    }
                }
            }
            
            Tracer.AddInfo(string.Format("{0} rows returned from query", rows.Count));
            return rows;
        }

        #endregion
        /// <summary>
        /// Builds its text from ReportTitle, so it too depends on whether the data has been read.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} [{1}]", ReportTitle, CompanyName);
        }

    }
}
