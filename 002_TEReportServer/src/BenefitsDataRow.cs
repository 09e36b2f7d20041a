/*
 * Plain row types that the benefits and expenses report classes fill from SQL readers and give to
 * the report data source. BenefitsDataRow holds one transaction; BenefitsTaxReturnDataRow holds
 * one tax-return box line for an employee.
 */
using System;

namespace TEReportServer
{
    public class BenefitsDataRow
    {
        public int EmployeeId { get; set; }
        public string FullName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Filled with the transaction's cash (or expenses) column plus its notional column;
        /// Notional itself is not set by the shown readers.
        /// </summary>
        public decimal Cash { get; set; }
        public DateTime TransactionDate { get; set; }
        public string TransactionDescription { get; set; }
        public string WorkNumber { get; set; }
        public string TransactionType { get; set; }
        public decimal Notional { get; set; }
        public int TransactionId { get; set; }
    }

    public class BenefitsTaxReturnDataRow
    {
        public string NameId { get; set; }
        public string Name { get; set; }
        public string WorksNumber { get; set; }
        public string Description { get; set; }
        public string BoxNumber { get; set; }
        public decimal Amount { get; set; }
    }
}
