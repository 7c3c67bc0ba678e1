/*
 * The two start modes, numbered from 1, so the default value 0 names neither.
 */
namespace tab2bill.Models
{
    public enum StartupWorkflowMode
    {
        TemplateMapping = 1,
        InvoiceCreation = 2
    }
}
