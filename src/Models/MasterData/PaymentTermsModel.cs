/*
 * Describes payment terms: a net period, a single discount pair, a list of discount stages, a
 * discount base and free text. Nothing here decides which discount form applies.
 */
namespace tab2bill.Models.MasterData
{
    /// <summary>
    /// Pairs a number of days with a percentage.
    /// </summary>
    public class DiscountStage
    {
        public int Days { get; set; }
        public decimal Percent { get; set; }
    }

    public class PaymentTermsModel
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The nullable values mean "unset", which is not the same as zero.
        /// </summary>
        public int? NetDays { get; set; }
        public decimal? DiscountPercent { get; set; }
        public int? DiscountDays { get; set; }
        public List<DiscountStage> DiscountStages { get; set; } = new();
        public decimal? DiscountBaseAmount { get; set; }
        public DiscountBaseKind DiscountBase { get; set; }
        public string AdditionalText { get; set; } = string.Empty;
    }
}
