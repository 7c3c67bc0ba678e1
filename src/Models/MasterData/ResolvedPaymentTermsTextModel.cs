/*
 * Holds payment terms as display and XML text, with flags for whether a discount and a net period
 * are present.
 */
namespace tab2bill.Models.MasterData
{
    public class ResolvedPaymentTermsTextModel
    {
        public string DisplayText { get; set; } = string.Empty;
        public string XmlText { get; set; } = string.Empty;
        public bool HasDiscount { get; set; }
        public bool HasNetDays { get; set; }
    }
}
