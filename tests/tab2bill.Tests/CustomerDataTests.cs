using tab2bill.Models.MasterData;
using tab2bill.Services;
using Xunit;

namespace tab2bill.Tests;

/// <summary>
/// Customer data as the buyer reference save stores it (SaveBuyerReferenceForCurrentCustomerAndTemplate)
/// and as the next invoice resolves it (BuildResolvedInvoiceContext).
/// </summary>
[Collection("AppData")]
public class CustomerDataTests : IDisposable
{
    private readonly TempAppData _data = new();

    public void Dispose() => _data.Dispose();

    // A blank country is stored as "DE" by CustomerProfileFactory; the invoice still has none.
    [Theory]
    [InlineData("DE")]
    [InlineData("")]
    public void SavedCustomerIsFoundWithBuyerReference(string country)
    {
        var template = new TemplateDefinitionModel { Name = "Muster" };
        new TemplateDefinitionService().SaveTemplate(template);

        var profile = new CustomerProfileService().SaveOrUpdate(CustomerProfileFactory.Create(
            "Müller GmbH", "Hauptstr.", "5", "12345", "Köln", country, "Müller GmbH", "Müller GmbH"));
        new CustomerTemplateSettingsService().SaveOrUpdate(new CustomerTemplateSettingsModel
        {
            CustomerProfileId = profile.Id,
            TemplateDefinitionId = template.Id,
            BuyerReference = "04011000-12345-67"
        });

        var context = new InvoiceContextResolverService().Resolve(
            template.Id, "Müller GmbH", "Hauptstr.", "5", "12345", "Köln", country);

        Assert.Equal(profile.Id, context.CustomerProfile?.Id);
        Assert.Equal("04011000-12345-67", context.SuggestedBuyerReference);
    }
}
