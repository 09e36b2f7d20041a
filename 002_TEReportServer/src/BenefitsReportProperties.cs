/*
 * Turns a named benefits report request into report parameters and a list of rows for the report
 * viewer. ReportDataSource takes one of two paths by ReportName. "emptax" lists the company's
 * employees and, for each one, runs a grouped transaction query whose types SetValuesForBenefit
 * turns into tax-return box rows, with extra queries for car, van and loan types. Every other name
 * yields one row per matching transaction. Each query method opens its own connection and stores
 * it in the shared _con field, so nested per-employee calls replace _con while the outer reader
 * keeps the connection its command was given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Iris.PTP.Core;
using Iris.PTP.DBHelper;
using Microsoft.Reporting.WinForms;

namespace TEReportServer
{
    public class BenefitsReportProperties : ReportPropertiesBase
    {
        /// <summary>
        /// Hands all three arguments to ReportPropertiesBase unchanged; ExpensesReportProperties
        /// passes null for the tax-return list.
        /// </summary>
        public BenefitsReportProperties(ReportServerTracer tracer, Dictionary<string, string> dictionary, List<EmployeeTaxReturn> employeeTaxReturnData) : base(tracer, dictionary, employeeTaxReturnData)
        {
        }

        #region overrides
        /// <summary>
        /// Supplies the four parameters the report definition reads: company, a date range caption,
        /// the title and the page-break flag. When AllDates is set the caption is the fixed text
        /// "All dates"; otherwise both ends are printed in the current culture's short date format.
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
            // ReportParameter takes a string value, so the flag goes in as its ToString text.
            reportParams.Add(new ReportParameter("PageBreak", InsertPageBreaks.ToString()));
            return reportParams;
        }

        /// <summary>
        /// The name "ReportDataSource" must match the dataset name in the report definition, so
        /// both branches keep it. "emptax" gets tax-return box rows built per employee; any other
        /// name gets one BenefitsDataRow per transaction.
        /// </summary>
        public override ReportDataSource ReportDataSource()
        {
            if (ReportName.Equals("emptax"))
            {
                return new ReportDataSource("ReportDataSource", GetTaxReturnRowData());
            }

            return new ReportDataSource("ReportDataSource", GetRowData());
        }

        /// <summary>
        /// Maps the short report name to a heading; a name not listed gives an empty title. Only
        /// the "emptax" title is built at run time, with CustomVar appended after the fixed text.
        /// </summary>
        public override string ReportTitle
        {
            get
            {
                string title = string.Empty;

                switch (ReportName)
                {
                    case "bentotal":
                        title = "Benefits - Totals Only";
                        break;
                    case "benemp":
                        title = "Benefits by Employee";
                        break;
                    case "benemptr":
                        title = "Benefits by Employee and Transaction";
                        break;                    
                    case "emptotal":
                        title = "Employees - Benefits Totals Only";
                        break;
                    case "empben":
                        title = "Employee by Benefit";
                        break;
                    case "empbentr":
                        title = "Employee by Benefit and Transaction";
                        break;
                    case "emptax":
                        title = string.Format("Employee by Benefit for Tax Return {0}", CustomVar);
                        break;
                }

                return title;
            }
        }

        /// <summary>
        /// Reads one row per transaction of the company whose type is in the Benefits list and
        /// which passes the department condition. Benefits is inserted as literal IN-list text and
        /// GetDepartmentsSQLCondition as extra WHERE text, while CompanyId and the dates go in as
        /// parameters.
        /// </summary>
        private List<BenefitsDataRow> GetRowData()
        {
            var rows = new List<BenefitsDataRow>();
            using (var sqlCommand = new SqlCommand())
            {
                using (_con = new SqlConnection(DatabaseHelper.GetDatabaseConnectionString(PTPProduct.MVESuite)))
                {
                    sqlCommand.Connection = _con;
                    // FullName is surname, a comma and a space, then both forenames run together;
                    // a NULL part becomes empty, so surname S with forenames F and NULL gives "S,
                    // F". The left join keeps transactions whose type has no Expense row, and the
                    // inner join drops transactions without an employee.
                    sqlCommand.CommandText = string.Format("Select isnull(Employee.Surname,'') + ', ' + isnull(Employee.Forename1,'') + isnull(Employee.Forename2,'')  AS FullName, Expense.Description, [Transaction].Cash , [Transaction].[Date], [Transaction].Description, [Employee].WorksNumber,[Transaction].Type, [Transaction].EmployeeId , [Transaction].Notional, [Transaction].ID  from ([Transaction] left join Expense on [Transaction].Type = Expense.Type) inner join Employee  on [Transaction].EmployeeId =Employee.Id where [Transaction].Type IN ({0}) {1} AND Employee.CompanyId= @CompanyId", Benefits, GetDepartmentsSQLCondition);
                    sqlCommand.Parameters.AddWithValue("CompanyId", CompanyId);

                    // The date filter is appended only when AllDates is off. BETWEEN includes both
                    // end dates, and SqlDbType.Date sends only the date part of each bound.
                    if (!AllDates)
                    {
                        sqlCommand.CommandText += " AND [Transaction].[Date] BETWEEN @DateStart AND @DateEnd";
                        sqlCommand.Parameters.Add("DateStart", SqlDbType.Date).Value = DateRangeStart;
                        sqlCommand.Parameters.Add("DateEnd", SqlDbType.Date).Value = DateRangeEnd;
                    }
                    
                    _con.Open();
                    using (var myReader = sqlCommand.ExecuteReader())
                    {
                        while (myReader.Read())
                        {
                            // Cash adds the Cash and Notional columns (indices 2 and 8), so a
                            // transaction with 40 cash and 10 notional reports 50; the row's
                            // Notional property is left at zero.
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

            // The count goes to the tracer whether or not any rows came back.
            Tracer.AddInfo(string.Format("{0} rows returned from query", rows.Count));
            return rows;
        }

        /// <summary>
        /// Builds the tax-return rows by reading every employee of the company that passes the
        /// department condition. For each employee it then runs GetEmployeeTaxReturnData on a
        /// separate connection while this reader is still open. Employees with no qualifying
        /// transactions add no rows. Unlike GetRowData, the name here has a comma without a space,
        /// giving "S,F".
        /// </summary>
        private List<BenefitsTaxReturnDataRow> GetTaxReturnRowData()
        {
            var rows = new List<BenefitsTaxReturnDataRow>();
            using (var sqlCommand = new SqlCommand())
            {
                using (_con = new SqlConnection(DatabaseHelper.GetDatabaseConnectionString(PTPProduct.MVESuite)))
                {
                    sqlCommand.Connection = _con;
                    sqlCommand.CommandText = string.Format("Select Id, isnull(Surname,'') + ',' + isnull(Forename1,'') + isnull(Forename2,'')  AS FullName, WorksNumber FROM Employee WHERE Employee.CompanyId=@CompanyId {0}", GetDepartmentsSQLCondition);
                    sqlCommand.Parameters.AddWithValue("CompanyId", CompanyId);

                    _con.Open();
                    using (var myReader = sqlCommand.ExecuteReader())
                    {
                        // Column 0 is the employee Id, 1 the built name and 2 the works number,
                        // passed in that order to GetEmployeeTaxReturnData.
                        while (myReader.Read())
                        {
                            //get data for employee
                            rows.AddRange(GetEmployeeTaxReturnData(GetDBIntValue(myReader, 0), GetDBStringValue(myReader, 1), GetDBStringValue(myReader, 2)));
                        }
                    }
                }
            }

            Tracer.AddInfo(string.Format("{0} rows returned from query", rows.Count));
            return rows;
        }

        /// <summary>
        /// Returns the box rows for one employee. Transactions from DateRangeStart to DateRangeEnd
        /// with payment type T or S are summed per type, and each type becomes zero, one or two
        /// rows. These dates apply even when AllDates is set, because this path never checks it. Of
        /// the selected sums, only Cash (index 4) and Notional (index 5) are read.
        /// </summary>
        private List<BenefitsTaxReturnDataRow> GetEmployeeTaxReturnData(int employeeId, string employeeName, string worksNumber)
        {
            var employeeData = new List<BenefitsTaxReturnDataRow>();
            using (var sqlCommand = new SqlCommand())
            {
                using (_con = new SqlConnection(DatabaseHelper.GetDatabaseConnectionString(PTPProduct.MVESuite)))
                {
                    sqlCommand.Connection = _con;
                    // The employee id is an int formatted into the text, so only digits reach the
                    // SQL; the dates are parameters.
                    sqlCommand.CommandText = string.Format("SELECT Type, Sum(Gross), Sum(Good) , Sum(Taxed), Sum(Cash), Sum(Notional), Sum(Market), Count(*) FROM [Transaction] WHERE [Date] BETWEEN @DateStart AND @DateEnd AND EmployeeId = {0} AND (PaymentType = 'T' OR PaymentType = 'S') Group by Type Order By Type", employeeId);
                    sqlCommand.Parameters.Add("DateStart", SqlDbType.Date).Value = DateRangeStart;
                    sqlCommand.Parameters.Add("DateEnd", SqlDbType.Date).Value = DateRangeEnd;

                    _con.Open();
                    using (var myReader = sqlCommand.ExecuteReader())
                    {
                        // Mileage and home-to-office types are pooled across the whole loop and
                        // emitted as single rows after it, so those rows come last whatever the
                        // ORDER BY.
                        decimal overallMileage = 0.0M;
                        decimal overallHomeToOffice = 0.0M;
                        while (myReader.Read())
                        {
                            var type = GetDBStringValue(myReader, 0);
                            switch (type)
                            {
                                // Type B reports cash plus notional; every other type reported
                                // directly uses the cash sum alone.
                                case "B":
                                    employeeData.Add(SetValuesForBenefit(employeeId, employeeName, worksNumber, GetDBDecimalValue(myReader, 4) + GetDBDecimalValue(myReader, 5), type));
                                    break;
                                case "F": //need to break up the car types for box 9 and 10
                                    //get the car charges od benefits 
                                    decimal carBenefitCharge = 0.0M;
                                    decimal fuelBenefitCharge = 0.0M;

                                    // SetCarAmountsForEmployee runs its own query over the type F
                                    // transactions, and its sums replace the grouped ones. Each
                                    // charge becomes a row only when above zero, the car charge as
                                    // type F and the fuel charge as FF.
                                    SetCarAmountsForEmployee(employeeId, out carBenefitCharge, out fuelBenefitCharge);

                                    if (carBenefitCharge > 0.0M)
                                    {
                                        employeeData.Add(SetValuesForBenefit(employeeId, employeeName, worksNumber, carBenefitCharge, "F"));
                                    }

                                    if (fuelBenefitCharge > 0.0M)
                                    {
                                        employeeData.Add(SetValuesForBenefit(employeeId, employeeName, worksNumber, fuelBenefitCharge, "FF"));
                                    }
                                    break;
                                case "G": //need to break up the van types for box 9 and 10
                                    decimal vanBenefitCharge = 0.0M;
                                    decimal vanFuelBenefitCharge = 0.0M;

                                    // Same split as for cars: the van charge as G and the van fuel
                                    // charge as GF, each only when positive.
                                    SetVanAmountsForEmployee(employeeId, out vanBenefitCharge, out vanFuelBenefitCharge);

                                    if (vanBenefitCharge > 0.0M)
                                    {

                                        employeeData.Add(SetValuesForBenefit(employeeId, employeeName, worksNumber, vanBenefitCharge, "G"));
                                    }

                                    if (vanFuelBenefitCharge > 0.0M)
                                    {
                                        employeeData.Add(SetValuesForBenefit(employeeId, employeeName, worksNumber,vanFuelBenefitCharge , "GF"));
                                    }

                                    break;
                                case "H":
                                    decimal cashEquivalentForInterest = 0.0M;
                                    decimal totalAmountOutstandingForInterest = 0.0M;

                                    // A loan row is added only when the summed outstanding balance
                                    // exceeds 10000, and it carries the cash equivalent rather
                                    // than the grouped cash sum; a balance of exactly 10000 gives
                                    // no row.
                                    SetLoanAmountsForEmployee(employeeId, out cashEquivalentForInterest, out totalAmountOutstandingForInterest);

                                    if (totalAmountOutstandingForInterest > 10000)
                                    {
                                        employeeData.Add(SetValuesForBenefit(employeeId, employeeName, worksNumber, cashEquivalentForInterest, type));
                                    }

                                    break;
                                // J, K and M1 to M8 add their cash sums into one pot; for example
                                // M1 with 120 and K with 30 later give a single "Other" row of 150
                                // in box E1/15.
                                case "J":
                                case "K":
                                case "M1":
                                case "M2":
                                case "M3":
                                case "M4":
                                case "M5":
                                case "M6":
                                case "M7":
                                case "M8":
                                    overallMileage += GetDBDecimalValue(myReader, 4);
                                    break;
                                // N1 to N7 pool the same way into one "Expenses" row for box
                                // E1/16.
                                case "N1":
                                case "N2":
                                case "N3":
                                case "N4":
                                case "N5":
                                case "N6":
                                case "N7":
                                    overallHomeToOffice += GetDBDecimalValue(myReader, 4);
                                    break;
                                // Any other type gets a row with its cash sum; a type
                                // SetValuesForBenefit does not list gets an empty description and
                                // box number.
                                default:
                                    employeeData.Add(SetValuesForBenefit(employeeId, employeeName, worksNumber, GetDBDecimalValue(myReader, 4), type));
                                    break;
                            }
                        }


                        // The pooled rows are added only when positive, so a zero or negative
                        // total is left out.
                        if (overallMileage > 0.0M)
                        {
                            employeeData.Add(SetValuesForBenefit(employeeId, employeeName, worksNumber, overallMileage, "Other"));
                        }

                        if (overallHomeToOffice > 0.0M)
                        {
                            employeeData.Add(SetValuesForBenefit(employeeId, employeeName, worksNumber, overallHomeToOffice, "Expenses"));
                        }
                    }
                }
            }

            return employeeData;
        }

        /// <summary>
        /// Both outputs are set to zero first because out parameters must be assigned on every
        /// path. The query sums the car and fuel charges of the Car worksheets linked to this
        /// employee's type F transactions, with the same date and payment-type filters as the
        /// grouped query.
        /// </summary>
        private void SetCarAmountsForEmployee(int employeeId, out decimal carBenefitCharge, out decimal fuelBenefitCharge)
        {
            carBenefitCharge = 0.0M;
            fuelBenefitCharge = 0.0M;

            using (var sqlCommand = new SqlCommand())
            {
                using (_con = new SqlConnection(DatabaseHelper.GetDatabaseConnectionString(PTPProduct.MVESuite)))
                {
                    sqlCommand.Connection = _con;
                    // The left join keeps transactions without a matching Car row; their charge
                    // columns are NULL and SUM skips NULLs, so only linked worksheets count.
                    sqlCommand.CommandText = string.Format("SELECT Sum(CarBenefitCharge), Sum(FuelBenefitCharge)from ([Transaction] left join Car on [Transaction].WorkSheetId = Car.Id) WHERE [Transaction].[Date] BETWEEN @DateStart AND @DateEnd AND [Transaction].EmployeeId = {0} AND ([Transaction].PaymentType = 'T' OR [Transaction].PaymentType = 'S') AND [Transaction].Type = 'F'", employeeId);
                    sqlCommand.Parameters.Add("DateStart", SqlDbType.Date).Value = DateRangeStart;
                    sqlCommand.Parameters.Add("DateEnd", SqlDbType.Date).Value = DateRangeEnd;

                    _con.Open();
                    using (var myReader = sqlCommand.ExecuteReader())
                    {
                        if (myReader.Read())
                        {
                            carBenefitCharge = GetDBDecimalValue(myReader, 0);
                            fuelBenefitCharge = GetDBDecimalValue(myReader, 1);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Van counterpart of SetCarAmountsForEmployee, summing VanBenefitCharge and
        /// FuelBenefitCharge from the Van worksheets of type G transactions.
        /// </summary>
        private void SetVanAmountsForEmployee(int employeeId, out decimal vanBenefitCharge, out decimal fuelBenefitCharge)
        {
            vanBenefitCharge = 0.0M;
            fuelBenefitCharge = 0.0M;

            using (var sqlCommand = new SqlCommand())
            {
                using (_con = new SqlConnection(DatabaseHelper.GetDatabaseConnectionString(PTPProduct.MVESuite)))
                {
                    sqlCommand.Connection = _con;
                    sqlCommand.CommandText = string.Format("SELECT Sum(VanBenefitCharge), Sum(FuelBenefitCharge)from ([Transaction] left join Van on [Transaction].WorkSheetId = Van.Id) WHERE [Transaction].[Date] BETWEEN @DateStart AND @DateEnd AND [Transaction].EmployeeId = {0} AND ([Transaction].PaymentType = 'T' OR [Transaction].PaymentType = 'S') AND [Transaction].Type = 'G'", employeeId);
                    sqlCommand.Parameters.Add("DateStart", SqlDbType.Date).Value = DateRangeStart;
                    sqlCommand.Parameters.Add("DateEnd", SqlDbType.Date).Value = DateRangeEnd;

                    _con.Open();
                    using (var myReader = sqlCommand.ExecuteReader())
                    {
                        if (myReader.Read())
                        {
                            vanBenefitCharge = GetDBDecimalValue(myReader, 0);
                            fuelBenefitCharge = GetDBDecimalValue(myReader, 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sums the cash equivalents and the outstanding balances of the five loan slots on the
        /// Interest worksheets linked to this employee's type H transactions in the date range.
        /// Unlike the car and van queries, it applies no payment-type filter.
        /// </summary>
        private void SetLoanAmountsForEmployee(int employeeId, out decimal cashEquiv, out decimal totalOutstanding)
        {
            cashEquiv = 0.0M;
            totalOutstanding = 0.0M;

            using (var sqlCommand = new SqlCommand())
            {
                using (_con = new SqlConnection(DatabaseHelper.GetDatabaseConnectionString(PTPProduct.MVESuite)))
                {
                    sqlCommand.Connection = _con;
                    // Each total adds five separate SUMs, and in SQL a NULL in any of them makes
                    // that total NULL.
                    sqlCommand.CommandText = string.Format("SELECT Sum(Loan1_CashEquivalent) + Sum(Loan2_CashEquivalent) + Sum(Loan3_CashEquivalent) + Sum(Loan4_CashEquivalent) + Sum(Loan5_CashEquivalent) AS TotalCash, Sum(Loan1_BalanceOutstanding) + Sum(Loan2_BalanceOutstanding) + Sum(Loan3_BalanceOutstanding) + Sum(Loan4_BalanceOutstanding) + Sum(Loan5_BalanceOutstanding) AS Totalutstanding from ([Transaction] left join Interest on [Transaction].WorkSheetId = Interest.Id) WHERE [Transaction].[Date] BETWEEN @DateStart AND @DateEnd AND [Transaction].EmployeeId = {0} AND [Transaction].Type = 'H'", employeeId);
                    sqlCommand.Parameters.Add("DateStart", SqlDbType.Date).Value = DateRangeStart;
                    sqlCommand.Parameters.Add("DateEnd", SqlDbType.Date).Value = DateRangeEnd;

                    _con.Open();
                    using (var myReader = sqlCommand.ExecuteReader())
                    {
                        if (myReader.Read())
                        {
                            cashEquiv = GetDBDecimalValue(myReader, 0);
                            totalOutstanding = GetDBDecimalValue(myReader, 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a type code to its tax-return description and box number and builds the row, with
        /// NameId holding the employee id as text. Codes outside the list leave both fields empty.
        /// Several codes share a box: F and G go to E1/9, FF and GF to E1/10, C and E to E1/12, A
        /// and L to E1/13, and B, H and Other to E1/15.
        /// </summary>
        private BenefitsTaxReturnDataRow SetValuesForBenefit(int employeeId, string name, string worksNumber,  decimal amount, string type)
        {
            var desc = string.Empty;
            var boxNo = string.Empty;

            switch (type)
            {
                case "A":
                    desc = "Assets transferred";
                    boxNo = "E1/13";
                    break;
                case "B":
                    desc = "Payments made for you";
                    boxNo = "E1/15";
                    break;
                case "C":
                    desc = "Vouchers, credit cards and tokens";
                    boxNo = "E1/12";
                    break;
                case "D":
                    desc = "Living accommodation";
                    boxNo = "E1/14";
                    break;
                case "E":
                    desc = "Excess mileage allowance and passenger payments";
                    boxNo = "E1/12";
                    break;
                case "F":
                    desc = "Company cars";
                    boxNo = "E1/9";
                    break;
                case "FF":
                    desc = "Fuel for company cars";
                    boxNo = "E1/10";
                    break;
                case "G":
                    desc = "Vans";
                    boxNo = "E1/9";
                    break;
                case "GF":
                    desc = "Fuel for vans";
                    boxNo = "E1/10";
                    break;
                case "H":
                    desc = "Interest-free and low-interest loans";
                    boxNo = "E1/15";
                    break;
                case "I":
                    desc = "Private medical or dental insurance";
                    boxNo = "E1/11";
                    break;
                case "L":
                    desc = "Assets placed at the employee's disposal";
                    boxNo = "E1/13";
                    break;
                case "Other":
                    desc = "Other benefits";
                    boxNo = "E1/15";
                    break;
                case "Expenses":
                    desc = "Expenses payments received and balancing charges";
                    boxNo = "E1/16";
                    break;
            }

            return new BenefitsTaxReturnDataRow { NameId = employeeId.ToString(), Name = name, WorksNumber = worksNumber, Description = desc, BoxNumber = boxNo, Amount = amount };
        }

        #endregion

        /// <summary>
        /// Shows the title followed by the company name in square brackets.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} [{1}]", ReportTitle, CompanyName);
        }
    }
}
