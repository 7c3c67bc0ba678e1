/*
 * Turns the field catalog into ordered display sections: groups are sorted by their SortOrder, and
 * each is paired with its fields sorted by field SortOrder.
 */
using tab2bill.Models.MasterData;

namespace tab2bill.Services
{
    public class InvoiceFieldGroupingService
    {
        private readonly InvoiceFieldCatalogService _catalogService;

        /// <summary>
        /// Creates its own catalog instance rather than receiving one; the catalog holds no state.
        /// </summary>
        public InvoiceFieldGroupingService()
        {
            _catalogService = new InvoiceFieldCatalogService();
        }

        public List<(InvoiceFieldGroupDefinitionModel Group, List<InvoiceFieldDefinitionModel> Fields)> BuildGroupedFields()
        {
            var groups = _catalogService.GetGroups()
                .OrderBy(x => x.SortOrder)
                .ToList();

            var allFields = _catalogService.GetFields();

            var result = new List<(InvoiceFieldGroupDefinitionModel Group, List<InvoiceFieldDefinitionModel> Fields)>();

            // A group with no fields still appears with an empty list, while fields whose group is
            // missing from GetGroups are left out.
            foreach (var group in groups)
            {
                var groupFields = allFields
                    .Where(x => x.Group == group.Group)
                    .OrderBy(x => x.SortOrder)
                    .ToList();

                result.Add((group, groupFields));
            }

            return result;
        }
    }
}
