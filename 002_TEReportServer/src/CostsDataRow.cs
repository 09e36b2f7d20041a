/*
 * Row type filled by CostReportProperties.GetRowData, one per cost transaction; Amount is negated
 * for reimbursement categories, and NameId joins the full name with the employee id.
 */
using System;

namespace TEReportServer
{
    public class CostsDataRow
    {
        public string FullName { get; set; }
        public string NameId { get; set; }
        public string ExpenseDescription { get; set; }
        public decimal Amount { get; set; }
        public string TransactionType { get; set; }
        public DateTime TransactionDate { get; set; }
        public int CategoryType { get; set; }
        public string CategoryDescription { get; set; }
        public bool Reimbursement { get; set; }
        public int WorkSheetId { get; set; }
        public string CategoryTransDescription { get; set; }
    }
}
