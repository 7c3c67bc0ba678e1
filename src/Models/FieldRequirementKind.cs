/*
 * Requirement levels numbered from 1, so the default value 0 matches no member.
 */
namespace tab2bill.Models
{
    public enum FieldRequirementKind
    {
        Required = 1,
        Conditional = 2,
        Optional = 3
    }
}
