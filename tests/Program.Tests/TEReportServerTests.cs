using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The report jobs, run against the SQL Server stand-in on rows that each test puts in for a
    /// company of its own.
    /// </summary>
    public class TEReportServerTests
    {
        // As in TEReportServer's App.config.
        private const string Database = "Data Source=localhost,14330;Initial Catalog=ptp;User ID=tereport;Password=tereport";

        /// <summary>
        /// Static and lazy, so the wipe and the Expense seeding run once per test run, when the
        /// first test's constructor reads Value. Each test then adds rows for a company id of its
        /// own, so tests do not see each other's data.
        /// </summary>
        private static readonly Lazy<bool> Emptied = new Lazy<bool>(() =>
        {
            // Rows from earlier runs are removed so the fixed ids below can be inserted again.
            // Transaction is bracketed because it is a reserved word in SQL Server.
            Sql("delete from Employee; delete from Expense; delete from [Transaction]; delete from Car; delete from Van; delete from Interest; delete from Category; delete from CostTransaction");
            // Type letter and the description the reports print, e.g. A gives "Assets
            // transferred".
            foreach (var expense in new[] { "A|Assets transferred", "B|Payments made for you", "C|Vouchers", "F|Company cars", "G|Vans", "H|Loans", "I|Medical insurance", "X|Exotic costs" })
                Insert("Expense (Type, Description)", expense.Split('|'));
            return true;
        });

        private readonly string _dir = Run.TempDir();

        public TEReportServerTests()
        {
            // Reading Value forces the one-time wipe before any test inserts rows.
            Assert.True(Emptied.Value);
        }

        private static void Sql(string batch)
        {
            using (var con = new SqlConnection(Database))
            using (var cmd = new SqlCommand(batch, con))
            {
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }

        private static void Insert(string table, params object[] values)
        {
            using (var con = new SqlConnection(Database))
            using (var cmd = new SqlCommand(string.Format("insert into {0} values ({1})", table, string.Join(", ", values.Select((v, i) => "@p" + i))), con))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }

        private static void Employee(int id, int company, int department, string surname, string forename, string worksNumber)
        {
            Insert("Employee (Id, CompanyId, DepartmentId, Surname, Forename1, WorksNumber)", id, company, department, surname, forename, worksNumber);
        }

        private static void Transaction(int id, int employee, string type, string paymentType, string date, string cash, string notional = "0", string expenses = "0", int? workSheet = null, int? option00 = null)
        {
            Insert("[Transaction] (ID, EmployeeId, Type, PaymentType, [Date], Description, Cash, Notional, Expenses, WorkSheetId, Option00)",
                id, employee, type, paymentType, date, "Item " + id, cash, notional, expenses, workSheet, option00);
        }

        private static void Interest(int id, int employee, string cashEquivalent, string balance)
        {
            // Columns in table order: id, employee, cash equivalent, four zeros, balance, four
            // zeros.
            Insert("Interest", id, employee, cashEquivalent, "0", "0", "0", "0", balance, "0", "0", "0", "0");
        }

        /// <summary>Runs the report to a PDF and gives its text, whitespace folded.</summary>
        private string Report(params string[] args)
        {
            var pdf = Path.Combine(_dir, "report.pdf");
            // With PdfFile the report is written to that PDF. The viewer test runs without it and
            // gets a window.
            Run.Mono(Run.Exe("002_TEReportServer", "TEReportServer.exe"), args.Concat(new[] { "PdfFile=" + pdf }).ToArray());
            return Run.PdfText(pdf);
        }

        private static string Range(DateTime start, DateTime end)
        {
            // Both dates use the current culture's short format, the same way the report prints
            // them.
            return string.Format("From {0} To {1}", start.ToShortDateString(), end.ToShortDateString());
        }

        [Fact]
        public void BenefitsReportShowsCashPlusNotionalForTheRequestedTypesAndDepartments()
        {
            Employee(1010, 101, 1, "Smith", "John", "W1010");
            Employee(1011, 101, 2, "Jones", "Ann", "W1011");
            Employee(1012, 101, 3, "Brown", "Bob", "W1012");
            Transaction(10100, 1010, "A", "T", "2020-05-01", "100.50", "20.25");
            Transaction(10101, 1011, "C", "T", "2020-06-01", "40");
            Transaction(10102, 1010, "I", "T", "2020-06-01", "999");
            Transaction(10103, 1012, "A", "T", "2020-06-01", "888");
            Transaction(10104, 1010, "A", "T", "2019-06-01", "777");

            var text = Report("ReportType=Benefits", "ReportName=benemp", "CompanyName=Acme Ltd", "CompanyId=101", "Benefits='A','C'", "Departments=1,2",
                "DateRangeStart=2020-04-06", "DateRangeEnd=2021-04-05");

            Assert.Contains("Acme Ltd " + Range(new DateTime(2020, 4, 6), new DateTime(2021, 4, 5)) + " Benefits by Employee", text);
            // 120.75 is cash 100.50 plus notional 20.25.
            Assert.Contains("Assets transferred Smith, John W1010 120.75", text);
            Assert.Contains("Vouchers Jones, Ann W1011 40.00", text);
            Assert.DoesNotContain("999", text);
            Assert.DoesNotContain("Brown", text);
            Assert.DoesNotContain("777", text);
        }

        [Fact]
        public void TaxReturnReportSplitsCarsAndVansAndKeepsLoansOverTenThousand()
        {
            Employee(1020, 102, 1, "Smith", "Jim", "W1020");
            Employee(1021, 102, 1, "Low", "Lou", "W1021");
            // Car and Van rows give the benefit and the fuel values. The report prints these
            // rather than the transaction cash, e.g. the van shows 3500 and 600, not 4100.
            Insert("Car", 10200, "3000", "500");
            Insert("Van", 10201, "3500", "600");
            // A balance of 12000 is over ten thousand, so the loan is kept. The 5000 loan is
            // dropped, which is why 75.00 must not appear.
            Interest(10202, 1020, "250", "12000");
            Interest(10203, 1021, "75", "5000");
            Transaction(10200, 1020, "F", "T", "2020-05-01", "3500", workSheet: 10200);
            Transaction(10201, 1020, "G", "T", "2020-05-01", "4100", workSheet: 10201);
            Transaction(10202, 1020, "H", "T", "2020-05-01", "250", workSheet: 10202);
            Transaction(10203, 1021, "H", "T", "2020-05-01", "75", workSheet: 10203);
            // This row is kept even though its payment type is S, and it shows cash plus notional:
            // 10 + 5 = 15.00.
            Transaction(10204, 1021, "B", "S", "2020-05-01", "10", "5");

            var text = Report("ReportType=Benefits", "ReportName=emptax", "CustomVar=2020/21", "CompanyName=Acme Ltd", "CompanyId=102",
                "DateRangeStart=2020-04-06", "DateRangeEnd=2021-04-05");

            Assert.Contains("Employee by Benefit for Tax Return 2020/21", text);
            Assert.Contains("1020 Smith,Jim W1020 Company cars E1/9 3000.00", text);
            Assert.Contains("1020 Smith,Jim W1020 Fuel for company cars E1/10 500.00", text);
            Assert.Contains("1020 Smith,Jim W1020 Vans E1/9 3500.00", text);
            Assert.Contains("1020 Smith,Jim W1020 Fuel for vans E1/10 600.00", text);
            Assert.Contains("1020 Smith,Jim W1020 Interest-free and low-interest loans E1/15 250.00", text);
            Assert.Contains("1021 Low,Lou W1021 Payments made for you E1/15 15.00", text);
            Assert.DoesNotContain("75.00", text);
        }

        [Fact]
        public void ExpensesReportShowsTheExpensesColumnForTheEmployeeAsked()
        {
            Employee(1030, 103, 1, "Smith", "Sam", "W1030");
            Employee(1031, 103, 1, "Jones", "Jo", "W1031");
            Transaction(10300, 1030, "A", "T", "2020-05-01", "999", expenses: "55");
            Transaction(10301, 1031, "A", "T", "2020-05-01", "998", expenses: "66");

            // EmployeeNo limits the report to one employee. AllDates gives the "All dates"
            // heading.
            var text = Report("ReportType=Expenses", "ReportName=expemp", "CompanyName=Acme Ltd", "CompanyId=103", "Benefits='A'", "AllDates=true", "EmployeeNo=1030");

            Assert.Contains("Acme Ltd All dates Expenses by Employee", text);
            // The report shows the Expenses column (55), not the cash (999).
            Assert.Contains("Assets transferred Smith, Sam W1030 55.00", text);
            Assert.DoesNotContain("Jones", text);
            Assert.DoesNotContain("999", text);
        }

        [Fact]
        public void CostReportNegatesReimbursementsAndNamesTheExpense()
        {
            Employee(1040, 104, 1, "Smith", "Sue", "W1040");
            // Category columns are id, name, and a flag. A row in a flagged category prints
            // negated.
            Insert("Category", 1040, "Travel", "false");
            Insert("Category", 1041, "Refund", "true");
            // Columns: id, employee, expense type, category, amount, date, description. The type A
            // row is left out by Benefits=X.
            Insert("CostTransaction", 10400, 1040, "X", 1040, "120", "2020-05-01", "Train");
            Insert("CostTransaction", 10401, 1040, "X", 1041, "30", "2020-05-02", "Rebate");
            Insert("CostTransaction", 10402, 1040, "A", 1040, "999", "2020-05-03", "Other");

            var text = Report("ReportType=Cost", "ReportName=cost", "CompanyName=Acme Ltd", "CompanyId=104", "Benefits=X", "AllDates=true");

            Assert.Contains("Cost Incurred against Exotic costs", text);
            Assert.Contains("Smith, Sue Travel " + new DateTime(2020, 5, 1).ToShortDateString() + " Train 120.00", text);
            // 30 in the flagged category prints as -30.00.
            Assert.Contains("Smith, Sue Refund " + new DateTime(2020, 5, 2).ToShortDateString() + " Rebate -30.00", text);
            Assert.DoesNotContain("Other", text);
        }

        [Fact]
        public void NICReportChargesTheRateKeepsLoansOverTenThousandAndCapsVans()
        {
            Employee(1050, 105, 1, "Smith", "Sid", "W1050");
            Employee(1051, 105, 1, "Low", "Lee", "W1051");
            Employee(1052, 105, 1, "Vance", "Val", "W1052");
            Interest(10500, 1050, "0", "12000");
            Interest(10501, 1051, "0", "5000");
            Transaction(10500, 1050, "A", "T", "2020-05-01", "1000");
            Transaction(10501, 1050, "H", "T", "2020-05-01", "200", workSheet: 10500);
            Transaction(10502, 1051, "H", "T", "2020-05-01", "300", workSheet: 10501);
            Transaction(10503, 1052, "G", "T", "2020-05-01", "4000", option00: 1);
            Transaction(10504, 1052, "A", "T", "2020-05-01", "100");

            // At 13.8%: 1000 gives 138.00, 200 gives 27.60, 4000 gives 552.00 and 100 gives 13.80.
            var text = Report("ReportType=NIC", "ReportName=nice", "CompanyName=Acme Ltd", "CompanyId=105", "NICRate=13.8",
                "VanUpperLimit=3500", "VanLowerLimit=3000", "DateRangeStart=2020-04-06", "DateRangeEnd=2021-04-05");

            // 3000 × 13.8% = 414.00, with 3000 taken from VanLowerLimit.
            const string cap = "restricted to cap of £3,000.00 on the P11D/P11D(b) and Class 1A NIC to £414.00 on P11D(b)";
            Assert.Contains("Acme Ltd Class 1A NIC for 2020/2021", text);
            Assert.Contains("Smith, Sid Assets transferred 1000.00 138.00", text);
            Assert.Contains("Smith, Sid Loans 200.00 27.60", text);
            // Lee's loan balance is 5000, not over ten thousand, so Lee does not appear.
            Assert.DoesNotContain("Low, Lee", text);
            Assert.Contains("Vance, Val Vans 4000.00 552.00 Vans including fuel where provided benefit " + cap, text);
            Assert.Contains("Vance, Val Assets transferred 100.00 13.80 Vans including fuel where provided benefit " + cap, text);
            // Vance's van row carries the note onto each of Vance's two lines, and nobody else's.
            Assert.Equal(2, Regex.Matches(text, Regex.Escape(cap)).Count);
        }

        [Fact]
        public void PaymentTypeReportShowsOnlyThatPaymentType()
        {
            Employee(1070, 107, 1, "Smith", "Pat", "W1070");
            Transaction(10700, 1070, "A", "D", "2020-05-01", "10");
            Transaction(10701, 1070, "A", "T", "2020-05-01", "20");

            var text = Report("ReportType=PaymentType", "ReportName=paymenttype", "CustomVar=D", "CompanyName=Acme Ltd", "CompanyId=107", "Benefits='A'", "AllDates=true");

            Assert.Contains("Acme Ltd All dates False Dispensation", text);
            Assert.Contains("Smith, Pat Assets transferred " + new DateTime(2020, 5, 1).ToShortDateString() + " Item 10700 10.00", text);
            Assert.DoesNotContain("Item 10701", text);
        }

        [Fact]
        public void ViewerWindowShowsTheReport()
        {
            Employee(1080, 108, 1, "Smith", "Viv", "W1080");
            Transaction(10800, 1080, "A", "P", "2020-05-01", "12");

            // Without PdfFile the report opens a viewer window that does not end by itself, so the
            // process is killed in finally.
            using (var process = Run.Start("mono", _dir, null, Run.Exe("002_TEReportServer", "TEReportServer.exe"), "ReportType=PaymentType", "ReportName=paymenttype",
                "CustomVar=P", "CompanyName=Viewer Co", "CompanyId=108", "Benefits='A'", "AllDates=true"))
            {
                try
                {
                    // xdotool treats the name as a regular expression, so the brackets are
                    // escaped.
                    var window = Run.Window("PAYE Settlement Agreement \\[Viewer Co\\]");
                    var text = Run.WindowText(window, "PAYE Settlement Agreement");
                    Assert.Contains("PAYE Settlement Agreement", text);
                    Assert.Contains("Smith, Viv", text);
                }
                finally
                {
                    process.Kill();
                }
            }
        }

        [Fact]
        public void PrintSendsTheReportToThePrinter()
        {
            Employee(1090, 109, 1, "Smith", "Pam", "W1090");
            Transaction(10900, 1090, "A", "S", "2020-05-01", "12");
            // An empty Print value sends the report to the printer, which on the test machine
            // writes PDFs into ~/PDF. Files already there are skipped, so only the new one counts.
            var printed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            var before = Directory.Exists(printed) ? Directory.GetFiles(printed) : new string[0];

            Run.Mono(Run.Exe("002_TEReportServer", "TEReportServer.exe"), "ReportType=PaymentType", "ReportName=paymenttype", "CustomVar=S",
                "CompanyName=Printing Ltd", "CompanyId=109", "Benefits='A'", "AllDates=true", "Print=");

            string pdf = null;
            for (int i = 0; i < 120 && pdf == null; i++)
            {
                System.Threading.Thread.Sleep(500);
                pdf = Directory.Exists(printed) ? Directory.GetFiles(printed, "*.pdf").Except(before).FirstOrDefault() : null;
            }
            Assert.NotNull(pdf);
            // The file can appear before the printer has finished writing it.
            System.Threading.Thread.Sleep(1000);
            // Only the first page is rendered, at 300 dpi, for OCR. Single() relies on _dir
            // holding just that one page image.
            Run.Tool("pdftoppm", "-r", "300", "-png", "-f", "1", "-l", "1", pdf, Path.Combine(_dir, "page"));
            var text = Run.Ocr(Directory.GetFiles(_dir, "page*.png").Single());
            Assert.Contains("Printing Ltd", text);
            Assert.Contains("Taxable and S336 et seq", text);
            Assert.Contains("Smith, Pam", text);
        }
    }
}
