namespace InsurgenceInstaller.Install;

/// <summary>One checklist item. Run reports a fraction (or null) and a detail line as it goes.</summary>
public sealed record InstallStep(string Title, Func<InstallContext, Action<double?, string>, CancellationToken, Task> Run);

/// <summary>Runs the steps in order; a retry goes on from the step that failed.</summary>
public sealed partial class InstallRunner
{
    public InstallRunner(IReadOnlyList<InstallStep> steps)
    {
        Steps = steps;
    }

    public IReadOnlyList<InstallStep> Steps { get; }

    public int CompletedSteps { get; private set; }

    public int? LastFailedStep { get; private set; }

    public bool IsFinished => CompletedSteps == Steps.Count;

    public async Task RunAsync(InstallContext context, IProgress<InstallProgress> progress, CancellationToken cancellationToken)
    {
        LastFailedStep = null;
        while (CompletedSteps < Steps.Count)
        {
            int index = CompletedSteps;
            InstallStep step = Steps[index];
            context.Log.Info($"Step {index + 1} of {Steps.Count}: {step.Title}");
            progress.Report(new InstallProgress(index, null, step.Title + "..."));
            try
            {
                await step.Run(context, (fraction, detail) => progress.Report(new InstallProgress(index, fraction, detail)), cancellationToken);
            }
            catch
            {
                LastFailedStep = index;
                throw;
            }

            CompletedSteps++;
        }

        // The game is in place, so the download has nothing left to resume.
        File.Delete(context.ZipPath);
        File.Delete(context.ZipPath + ".json");
    }

    /// <summary>
    /// Takes back what the run made, newest first. The download is not among it, so a later run
    /// resumes it, and files that were in the folder before the run stay.
    /// </summary>
    public Task UndoAsync(InstallContext context) => Task.Run(() =>
    {
        for (int i = context.UndoActions.Count - 1; i >= 0; i--)
        {
            try
            {
                context.UndoActions[i]();
            }
            catch (Exception ex)
            {
                // One thing that can't be removed must not keep the rest in place.
                context.Log.Error("Could not undo part of the install", ex);
            }
        }

        context.UndoActions.Clear();
        CompletedSteps = 0;
        LastFailedStep = null;
    });
}
