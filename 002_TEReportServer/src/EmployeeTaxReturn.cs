/*
 * Plain data holder with the same fields as a tax-return box row; BenefitsReportProperties takes a
 * list of it and passes it to its base.
 */
namespace TEReportServer
{
    public class EmployeeTaxReturn
    {
        public string NameId { get; set; }
        public string Name { get; set; }
        public string WorksNumber { get; set; }
        public string Description { get; set; }
        public string BoxNumber { get; set; }
        public decimal Amount { get; set; }
    }
}
