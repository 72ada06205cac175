/*
 * Serialized shape of the promotions file: a single list of promotion records.
 */
namespace PmsCollector.Core.Recipes;

/// <summary>
/// <c>recipes/promotions.json</c>
/// </summary>
public sealed class PromotionsFile
{
    public List<PromotionRecord> Promotions { get; set; } = [];
}
