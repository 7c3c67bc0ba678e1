/*
 * Tests template inheritance as resolved by InvoiceContextResolverService. A child keeps its own
 * name and takes the description and the default payment terms from its parent. After the child is
 * deleted, resolving its Id gives no template. A two-template cycle makes
 * TemplateInheritanceResolver throw InvalidOperationException whose message contains "Zyklische".
 */
using tab2bill.Models.MasterData;
using tab2bill.Services;
using Xunit;

namespace tab2bill.Tests;

/// <summary>
/// Partner formats (template definitions) as the editor stores them and as the invoice context
/// resolves them through their parent chain.
/// </summary>
[Collection("AppData")]
public class PartnerFormatTests : IDisposable
{
    private readonly TempAppData _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public void ChildFormatInheritsFromParent_AndDeletedFormatNoLongerResolves()
    {
        var terms = new PaymentTermsModel { Name = "14 Tage", NetDays = 14 };
        new MasterDataService().Save(new MasterDataModel { PaymentTerms = { terms } });

        var templates = new TemplateDefinitionService();
        var parent = new TemplateDefinitionModel { Name = "Basis", Description = "Alle Partner", DefaultPaymentTermsId = terms.Id };
        var child = new TemplateDefinitionModel { Name = "Partner A", ParentTemplateId = parent.Id };
        templates.SaveTemplate(parent);
        templates.SaveTemplate(child);

        // Name is set on the child, while Description and DefaultPaymentTermsId exist only on the
        // parent.
        var context = new InvoiceContextResolverService().Resolve(child.Id, "", "", "", "", "", "");
        Assert.Equal("Partner A", context.Template?.Name);
        Assert.Equal("Alle Partner", context.Template?.Description);
        Assert.Equal(terms.Id, context.PaymentTerms?.Id);

        templates.DeleteTemplate(child.Id);
        Assert.Null(new InvoiceContextResolverService().Resolve(child.Id, "", "", "", "", "", "").Template);
    }

    [Fact]
    public void CyclicParentChainIsRejected()
    {
        // Each model has an Id right after construction, which lets a and b point at each other
        // before anything is saved.
        var a = new TemplateDefinitionModel { Name = "A" };
        var b = new TemplateDefinitionModel { Name = "B", ParentTemplateId = a.Id };
        a.ParentTemplateId = b.Id;

        var ex = Assert.Throws<InvalidOperationException>(
            () => TemplateInheritanceResolver.ResolveEffectiveTemplate(a, new[] { a, b }));
        Assert.Contains("Zyklische", ex.Message);
    }
}
