/*
 * Wraps the customer profile list as one object, starting empty.
 */
namespace tab2bill.Models.MasterData
{
    public class CustomerRepositoryModel
    {
        public List<CustomerProfileModel> Customers { get; set; } = new();
    }
}
