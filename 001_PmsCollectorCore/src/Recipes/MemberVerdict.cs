/*
 * Gives a verdict on a member as one of four explicitly numbered values.
 */
namespace PmsCollector.Core.Recipes;

public enum MemberVerdict
{
    Eligible = 0,
    Skipped = 1,
    Blocked = 2,
    RequiresOffice = 3
}
