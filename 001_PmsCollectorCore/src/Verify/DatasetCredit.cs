using PmsCollector.Core.Recipes;

namespace PmsCollector.Core.Verify;

/// <summary>
/// Decides which dataset a collected file is paid for.
/// </summary>
/// <remarks>
/// A run that did not finish ok, or collected no file, credits nothing. A dtu recipe
/// credits each file to the dataset its table name maps to; any other recipe credits
/// all of its files to every dataset it yields.
/// </remarks>
public static class DatasetCredit
{
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Credit(ReportRecipe recipe, RecipeRunResult result)
    {
        var credited = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        // Any status but "ok", or a run with no files, credits nothing, even if some files were
        // copied.
        if (result.Status != "ok" || result.Files.Count == 0)
        {
            return credited;
        }
        if (recipe.Channel == "dtu")
        {
            // DBFs are paid for by MARG table name, not by the recipe wholesale.
            var byDataset = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var file in result.Files)
            {
                var stem = Path.GetFileNameWithoutExtension(file);
                // Table names match the file stem case-blind; when several keys differ only by
                // case, the first in the map wins.
                var mapped = recipe.DtuTableMap.FirstOrDefault(kv => string.Equals(kv.Key, stem, StringComparison.OrdinalIgnoreCase));
                if (mapped.Value is not null)
                {
                    if (!byDataset.TryGetValue(mapped.Value, out var files))
                    {
                        byDataset[mapped.Value] = files = [];
                    }
                    files.Add(file);
                }
                // A table the map does not name credits nothing.
            }
            foreach (var (dataset, files) in byDataset)
            {
                credited[dataset] = files;
            }
            return credited;
        }
        foreach (var yield in recipe.Yields)
        {
            // Every yielded dataset gets the same file list; the list is not split between them.
            credited[yield] = result.Files;
        }
        return credited;
    }
}
