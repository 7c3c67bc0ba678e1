/*
 * Ways to take a value from text: whole text, first or last amount, first date, exact cell, or one
 * address part.
 */
namespace tab2bill.Models
{
    public enum ExtractionMode
    {
        FullText,
        LastAmount,
        FirstAmount,
        FirstDate,
        ExactCell,
        StreetOnly,
        HouseNumberOnly,
        PostalCodeOnly,
        CityOnly
    }
}
