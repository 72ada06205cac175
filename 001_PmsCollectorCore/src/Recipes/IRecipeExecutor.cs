namespace PmsCollector.Core.Recipes;

/// <summary>
/// Stateless: one stateful instance would be shared between the startup entry and every live run,
/// which is a concurrency bug by construction.
/// </summary>
public interface IRecipeExecutor
{
    /// <summary>
    /// attempts bounds how many tries the run may make, with nothing kept between calls.
    /// </summary>
    RecipeRunResult Run(ReportRecipe recipe, int attempts);
}
