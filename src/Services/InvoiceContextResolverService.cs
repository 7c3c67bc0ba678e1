/*
 * Gathers what an invoice needs, given a chosen template and a customer's name and address, into
 * one ResolvedInvoiceContextModel. Resolve loads master data, finds the template by id and
 * resolves its effective form through inheritance, then picks payment terms and the bank accounts
 * that template allows. It then looks up a saved customer profile by match key. Only when both a
 * profile and a template are found does it copy that customer's per-template settings into
 * suggested values and move the preferred bank account to the front.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using tab2bill.Models.MasterData;
using tab2bill.Models;

namespace tab2bill.Services
{
    public class InvoiceContextResolverService
    {
        private readonly MasterDataService _masterDataService;
        private readonly TemplateDefinitionService _templateDefinitionService;
        private readonly CustomerProfileService _customerProfileService;
        private readonly CustomerTemplateSettingsService _customerTemplateSettingsService;

        /// <summary>
        /// The four services are created here rather than passed in, so each resolver works with
        /// its own instances.
        /// </summary>
        public InvoiceContextResolverService()
        {
            _masterDataService = new MasterDataService();
            _templateDefinitionService = new TemplateDefinitionService();
            _customerProfileService = new CustomerProfileService();
            _customerTemplateSettingsService = new CustomerTemplateSettingsService();
        }

        /// <summary>
        /// Always returns a new context; when a lookup finds nothing, the matching fields are
        /// simply not set. For example, an unknown templateId leaves Template unset and offers
        /// every bank account.
        /// </summary>
        public ResolvedInvoiceContextModel Resolve(
            Guid? templateId,
            string customerName,
            string customerStreet,
            string customerHouseNumber,
            string customerPostalCode,
            string customerCity,
            string customerCountry)
        {
            var context = new ResolvedInvoiceContextModel();

            var masterData = _masterDataService.Load();
            context.MasterData = masterData;

            TemplateDefinitionModel? effectiveTemplate = null;
            // templateDefinition keeps the template exactly as found by id, while
            // effectiveTemplate holds the inherited result; the customer settings below are keyed
            // by the found template's id.
            TemplateDefinitionModel? templateDefinition = null;

            if (templateId.HasValue)
            {
                var repository = _templateDefinitionService.Load();
                templateDefinition = repository.Templates.FirstOrDefault(x => x.Id == templateId.Value);

                if (templateDefinition != null)
                {
                    effectiveTemplate = TemplateInheritanceResolver.ResolveEffectiveTemplate(
                        templateDefinition,
                        repository.Templates);
                }
            }

            context.Template = effectiveTemplate;

            // Payment terms come only from the effective template's default; an id with no
            // matching master data entry sets PaymentTerms to null.
            if (effectiveTemplate?.DefaultPaymentTermsId != null)
            {
                context.PaymentTerms = masterData.PaymentTerms.FirstOrDefault(x => x.Id == effectiveTemplate.DefaultPaymentTermsId.Value);
            }

            context.AllowedBankAccounts = ResolveAllowedBankAccounts(masterData, effectiveTemplate);

            // The customer is identified by a key built from name and address, so a change in any
            // of these fields gives a different key and no saved profile is found. A blank country
            // counts as "DE", as CustomerProfileFactory stores it.
            var matchKey = CustomerProfileService.BuildMatchKey(
                customerName,
                customerStreet,
                customerHouseNumber,
                customerPostalCode,
                customerCity,
                string.IsNullOrWhiteSpace(customerCountry) ? "DE" : customerCountry);

            var customerProfile = _customerProfileService.FindByMatchKey(matchKey);
            context.CustomerProfile = customerProfile;

            // Settings belong to one customer and one template together, so if either is missing
            // no suggestions are filled in.
            if (customerProfile != null && templateDefinition != null)
            {
                var settings = _customerTemplateSettingsService.Find(customerProfile.Id, templateDefinition.Id);
                context.CustomerTemplateSettings = settings;

                if (settings != null)
                {
                    // Null settings values become an empty string or an empty list, so callers get
                    // non-null suggestions whenever settings exist.
                    context.SuggestedBuyerReference = settings.BuyerReference ?? string.Empty;
                    context.SuggestedPrecedingInvoiceReferenceText = settings.DefaultPrecedingInvoiceReferenceText ?? string.Empty;
                    context.SuggestedPrecedingInvoices = settings.SavedPrecedingInvoices ?? new List<PrecedingInvoiceReference>();

                    if (settings.PreferredBankAccountId.HasValue)
                    {
                        var preferred = context.AllowedBankAccounts
                            .FirstOrDefault(x => x.Id == settings.PreferredBankAccountId.Value);

                        // A preferred account that is not in the allowed list is ignored, and the
                        // list keeps its default order.
                        if (preferred != null)
                        {
                            context.AllowedBankAccounts = ReorderPreferredFirst(
                                context.AllowedBankAccounts,
                                preferred.Id);
                        }
                    }
                }
            }

            return context;
        }

        /// <summary>
        /// Results are sorted with default accounts first, then by account name. A template with no
        /// allowed ids, or no template at all, means no restriction.
        /// </summary>
        private static List<BankAccountModel> ResolveAllowedBankAccounts(
            MasterDataModel masterData,
            TemplateDefinitionModel? template)
        {
            if (template?.AllowedBankAccountIds == null || template.AllowedBankAccountIds.Count == 0)
            {
                return masterData.BankAccounts
                    .Where(x => x != null)
                    .OrderByDescending(x => x.IsDefault)
                    .ThenBy(x => x.AccountName)
                    .ToList();
            }

            var allowed = masterData.BankAccounts
                .Where(x => template.AllowedBankAccountIds.Contains(x.Id))
                .ToList();

            // If none of the template's ids match an account in master data, this falls back to
            // all accounts instead of offering none.
            if (allowed.Count == 0)
            {
                return masterData.BankAccounts
                    .Where(x => x != null)
                    .OrderByDescending(x => x.IsDefault)
                    .ThenBy(x => x.AccountName)
                    .ToList();
            }

            return allowed
                .OrderByDescending(x => x.IsDefault)
                .ThenBy(x => x.AccountName)
                .ToList();
        }

        /// <summary>
        /// Sorts the preferred account first and keeps the default-then-name order for the rest.
        /// For example, with A the default and B and C plain, preferring C gives C, A, B.
        /// </summary>
        private static List<BankAccountModel> ReorderPreferredFirst(
            List<BankAccountModel> accounts,
            Guid preferredId)
        {
            return accounts
                .OrderByDescending(x => x.Id == preferredId)
                .ThenByDescending(x => x.IsDefault)
                .ThenBy(x => x.AccountName)
                .ToList();
        }
    }
}
