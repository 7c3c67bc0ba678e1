/*
 * Wraps the template list as one object, starting empty.
 */
namespace tab2bill.Models.MasterData
{
    public class TemplateRepositoryModel
    {
        public List<TemplateDefinitionModel> Templates { get; set; } = new();
    }
}
