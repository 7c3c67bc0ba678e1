/*
 * Wraps the customer-template settings list as one object, starting empty.
 */
namespace tab2bill.Models.MasterData
{
    public class CustomerTemplateSettingsRepositoryModel
    {
        public List<CustomerTemplateSettingsModel> Items { get; set; } = new();
    }
}
