using System;
using PmsCollector.Core;
using PmsCollector.Core.Marg;
using PmsCollector.Core.Recipes;
using PmsCollector.Engine;
using PmsCollector.Flow;

namespace PmsCollector.Editions;

/// <summary>
/// The one place a <see cref="MigrationFlow"/> is constructed: the sink, the reporter and the recipe source are matched as a unit.
/// </summary>
internal static class FlowFactory
{
    /// <summary>The flow, and the sink it writes to.</summary>
    internal sealed record Built(MigrationFlow Flow, IDiagnosticSink Sink);

    /// <summary>
    /// Each call starts a new run directory, named by the local time to the second; two calls in
    /// one second share it.
    /// </summary>
    internal static Built Create(CollectorSettings settings, IFlowInteraction interaction,
        System.IProgress<FlowUpdate> progress, Func<bool?>? seeded = null)
    {
        // On a field build the directory passed here is ignored and the embedded recipes are read.
        var recipes = Edition.CreateRecipeSource(CollectorSettings.RecipesDirectory);
        var run = System.IO.Path.Combine(CollectorPaths.Diagnostics, DateTime.Now.ToString("yyyyMMdd_HHmmss"));

        // The edition decides which class of sink.
        IDiagnosticSink sink = Edition.IsField ? new RingBufferSink(run) : new FullTraceSink(run, wantsStepTraces: true);

        // The reporter is matched with the sink by the same edition check.
        IReporter reporter = Edition.IsField
            ? new QuietReporter(progress, sink.Log)
            : new VerboseReporter(progress, sink.Log);

        // Startup.Profile is null if the flow is built before Startup.Run has collected it.
        var flow = new MigrationFlow(settings.BaseUrl, recipes, interaction, reporter, sink,
            settings.AllowUncalibratedPacks, Startup.Profile, settings.BurstBudgetMs, seeded,
            settings.TrialRecipes);
        // The sink is returned alongside the flow so the caller can call MarkFailure and Finish on
        // it.
        return new Built(flow, sink);
    }
}
