/*
 * Each report's settings are read by name from the dictionary on every property access, parsed
 * with the invariant culture. A name that is absent gives the type's default. Subclasses supply
 * the title, the report parameters and the data source. They can use the GetDB helpers, which turn
 * database nulls into defaults, to read rows. FullReportName builds the report file name from
 * ReportName and traces each read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using Microsoft.Reporting.WinForms;

namespace TEReportServer
{
    /// <summary>
    /// What one report shows, read from the NAME=VALUE dictionary whose keys are the property names.
    /// </summary>
    public abstract class ReportPropertiesBase
    {
        /// <summary>
        /// This can be null, in which case every property gives its default.
        /// </summary>
        private readonly Dictionary<string, string> _dictionary;

        protected SqlConnection _con;

        /// <summary>
        /// Only the tracer and the dictionary reference are kept, so later changes to the
        /// dictionary show in the properties.
        /// </summary>
        protected ReportPropertiesBase(ReportServerTracer tracer, Dictionary<string, string> dictionary, List<EmployeeTaxReturn> employeeTaxReturnData = null)
        {
            Tracer = tracer;
            _dictionary = dictionary;
        }

        public ReportServerTracer Tracer { get; private set; }

        public string ReportName { get { return Value("ReportName") ?? string.Empty; } }
        public string CompanyName { get { return Value("CompanyName"); } }
        /// <summary>
        /// A missing CompanyId gives 0, and "12" gives 12. A non-numeric value throws
        /// FormatException each time the property is read.
        /// </summary>
        public int CompanyId { get { return int.Parse(Value("CompanyId") ?? "0", CultureInfo.InvariantCulture); } }
        public string CustomVar { get { return Value("CustomVar"); } }
        public string Benefits { get { return Value("Benefits"); } }
        public string EmployeeNo { get { return Value("EmployeeNo"); } }
        public bool AllDates { get { return Flag("AllDates"); } }
        public bool InsertPageBreaks { get { return Flag("InsertPageBreaks"); } }
        public DateTime DateRangeStart { get { return Date("DateRangeStart"); } }
        public DateTime DateRangeEnd { get { return Date("DateRangeEnd"); } }
        /// <summary>
        /// These use decimal.Parse with invariant number rules, so "13.8" gives 13.8, while "13,8"
        /// is read with a thousands separator and gives 138.
        /// </summary>
        public decimal NICRate { get { return Number("NICRate"); } }
        public decimal VanUpperLimit { get { return Number("VanUpperLimit"); } }
        public decimal VanLowerLimit { get { return Number("VanLowerLimit"); } }

        /// <summary>
        /// " AND Employee.DepartmentId IN (1,2)" for Departments=1,2; empty when no department is given.
        /// </summary>
        public string GetDepartmentsSQLCondition
        {
            get
            {
                var ids = new List<int>();
                // Pieces that are empty or not integers are skipped. For "3; x,,7" the pieces are
                // "3", "", "x", "" and "7", which gives IN (3,7). Duplicates and signed values
                // such as "-2" are kept.
                foreach (var department in (Value("Departments") ?? string.Empty).Split(',', ';', ' '))
                {
                    int id;
                    if (int.TryParse(department, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                        ids.Add(id);
                }
                // The leading space and AND mean callers append this to a query that already has a
                // WHERE clause.
                return ids.Count == 0 ? string.Empty : string.Format(" AND Employee.DepartmentId IN ({0})", string.Join(",", ids));
            }
        }

        public abstract string ReportTitle { get; }

        public abstract List<ReportParameter> ReportParameters();

        public abstract ReportDataSource ReportDataSource();

        /// <summary>
        /// An empty ReportName gives "TEReportServer.BenefitsReports..rdlc".
        /// </summary>
        public virtual string FullReportName
        {
            get
            {
                var fileName = string.Format("TEReportServer.BenefitsReports.{0}.rdlc", ReportName);
                Tracer.AddInfo("Selected report = " + fileName);
                return fileName;
            }
        }

        protected static string GetDBStringValue(IDataRecord reader, int index)
        {
            // DBNull gives the type's default: null, 0, 0m, DateTime.MinValue or false. Any other
            // value goes through Convert with the invariant culture, so a text column holding "12"
            // read by GetDBIntValue gives 12, and a value that can't convert throws.
            return reader.IsDBNull(index) ? default(string) : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture);
        }

        protected static int GetDBIntValue(IDataRecord reader, int index)
        {
            return reader.IsDBNull(index) ? default(int) : Convert.ToInt32(reader.GetValue(index), CultureInfo.InvariantCulture);
        }

        protected static decimal GetDBDecimalValue(IDataRecord reader, int index)
        {
            return reader.IsDBNull(index) ? default(decimal) : Convert.ToDecimal(reader.GetValue(index), CultureInfo.InvariantCulture);
        }

        protected static DateTime GetDBDateValue(IDataRecord reader, int index)
        {
            return reader.IsDBNull(index) ? default(DateTime) : Convert.ToDateTime(reader.GetValue(index), CultureInfo.InvariantCulture);
        }

        protected static bool GetDBBoolValue(IDataRecord reader, int index)
        {
            return reader.IsDBNull(index) ? default(bool) : Convert.ToBoolean(reader.GetValue(index), CultureInfo.InvariantCulture);
        }

        private string Value(string name)
        {
            string value;
            // Key matching follows the dictionary's own comparer; with CommandLineArgs, names
            // ignore case.
            return _dictionary != null && _dictionary.TryGetValue(name, out value) ? value : null;
        }

        private bool Flag(string name)
        {
            bool flag;
            // Only text that bool.TryParse accepts as true gives true, such as "true" or "True".
            // Both "1" and "yes" give false.
            return bool.TryParse(Value(name), out flag) && flag;
        }

        private DateTime Date(string name)
        {
            var value = Value(name);
            // A missing value gives DateTime.MinValue; a value that can't be parsed throws
            // FormatException.
            return value == null ? default(DateTime) : DateTime.Parse(value, CultureInfo.InvariantCulture);
        }

        private decimal Number(string name)
        {
            var value = Value(name);
            return value == null ? default(decimal) : decimal.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
