/*
 * Turns step counts into a percentage, a step counter and a prefixed display message for a
 * multi-step operation. Begin sets the step total that SetStep, UpdateStep and Complete then read.
 * When that total is not positive, those methods return 0 percent with no counter. Each call
 * returns a new read-only OperationProgressPresentation snapshot, while the presenter keeps only
 * the last step number.
 */
using System;

namespace SYDATRA.Presentation;

public sealed class OperationProgressPresenter
{
    public int TotalSteps { get; private set; }
    public int CurrentStep { get; private set; }

    public OperationProgressPresentation Reset()
    {
        TotalSteps = 0;
        CurrentStep = 0;
        return Present(0, string.Empty, 0, 0);
    }

    public OperationProgressPresentation Begin(int totalSteps, string message)
    {
        // A negative total becomes 0, so later step calls report 0 percent and show no counter.
        TotalSteps = Math.Max(0, totalSteps);
        CurrentStep = 0;
        return SetStep(0, message);
    }

    public OperationProgressPresentation SetStep(int currentStep, string message)
    {
        if (TotalSteps <= 0)
            return Present(0, message, 0, 0);

        CurrentStep = Clamp(currentStep, 0, TotalSteps);
        // Example: step 1 of 3 gives 33.33, which rounds to 33.
        var percent = (int)Math.Round((CurrentStep / (double)TotalSteps) * 100);
        return Present(percent, message, CurrentStep, TotalSteps);
    }

    public OperationProgressPresentation UpdateStep(int completedStepsBeforeCurrent, int stepProgressPercent, string message)
    {
        if (TotalSteps <= 0)
            return Present(0, message, 0, 0);

        var completedSteps = Clamp(completedStepsBeforeCurrent, 0, TotalSteps);
        var currentProgress = Clamp(stepProgressPercent, 0, 100);
        // Adds the fraction of the in-progress step to the completed steps. With 4 steps, 1
        // completed and 50 percent, this gives (1 + 0.5) / 4 * 100 = 37.5, which Math.Round's
        // default round-to-even turns into 38.
        var percent = (int)Math.Round(((completedSteps + (currentProgress / 100d)) / TotalSteps) * 100);
        // The shown step is the one in progress, so 1 completed of 4 displays as 2/4. It stays
        // within 1..TotalSteps even once every step is done.
        var currentStep = Clamp(completedSteps + 1, 1, TotalSteps);
        CurrentStep = currentStep;
        return Present(percent, message, currentStep, TotalSteps);
    }

    public OperationProgressPresentation Complete(string message)
    {
        return TotalSteps > 0 ? SetStep(TotalSteps, message) : Present(0, message, 0, 0);
    }

    public OperationProgressPresentation Present(int percent, string message, int currentStep, int totalSteps)
    {
        // The counter is appended only when totalSteps is positive.
        var progressDetail = totalSteps > 0 ? $"{message} ({currentStep}/{totalSteps})" : message;
        // A blank or whitespace message yields just the fixed prefix label.
        var displayMessage = string.IsNullOrWhiteSpace(progressDetail) ? "전체 작업 :" : $"전체 작업 : {progressDetail}";
        // Percent is clamped to 0..100 here because Present is public and can be called directly
        // with raw values.
        return new OperationProgressPresentation(Clamp(percent, 0, 100), displayMessage, currentStep, totalSteps);
    }

    private static int Clamp(int value, int min, int max)
    {
        if (value < min)
            return min;
        if (value > max)
            return max;
        return value;
    }
}

public sealed class OperationProgressPresentation
{
    public OperationProgressPresentation(int percent, string displayMessage, int currentStep, int totalSteps)
    {
        Percent = percent;
        DisplayMessage = displayMessage;
        CurrentStep = currentStep;
        TotalSteps = totalSteps;
    }

    public int Percent { get; }
    public string DisplayMessage { get; }
    public int CurrentStep { get; }
    public int TotalSteps { get; }
}
