using Microsoft.Extensions.Logging;

namespace ObtaRix.AppCore.Services.Implementation;

/// <summary>
/// Represents a single step in an execution plan.
/// </summary>
public record PlanStep(int StepNumber, string Description, bool IsCompleted = false);

/// <summary>
/// Event args for plan changes.
/// </summary>
public class PlanChangedEventArgs : EventArgs
{
    public IReadOnlyList<PlanStep> Steps { get; }
    public int? CurrentStepNumber { get; }
    
    public PlanChangedEventArgs(IReadOnlyList<PlanStep> steps, int? currentStepNumber)
    {
        Steps = steps;
        CurrentStepNumber = currentStepNumber;
    }
}

/// <summary>
/// AI tools for creating and managing execution plans.
/// These tools allow the AI to create a step-by-step plan and track progress through it.
/// </summary>
public class PlanTools
{
    private readonly ILogger<PlanTools> _logger;
    
    /// <summary>
    /// Event raised when the plan changes (created, step completed, etc.)
    /// </summary>
    public event EventHandler<PlanChangedEventArgs>? PlanChanged;
    
    private List<PlanStep> _planSteps = new();
    private int _currentStepIndex = -1; // -1 means no plan started
    
    public PlanTools(ILogger<PlanTools> logger)
    {
        _logger = logger;
    }
    
    /// <summary>
    /// Get the current plan steps.
    /// </summary>
    public IReadOnlyList<PlanStep> PlanSteps => _planSteps;
    
    /// <summary>
    /// Get the current step number (1-based), or null if no plan.
    /// </summary>
    public int? CurrentStepNumber => _currentStepIndex >= 0 ? _currentStepIndex + 1 : null;
    
    /// <summary>
    /// Get the current step, or null if no plan.
    /// </summary>
    public PlanStep? CurrentStep => _currentStepIndex >= 0 && _currentStepIndex < _planSteps.Count 
        ? _planSteps[_currentStepIndex] 
        : null;
    
    private void RaisePlanChanged()
    {
        // ToList hands handlers a copy, so later step replacements in _planSteps don't change args
        // already raised. The records themselves are immutable.
        PlanChanged?.Invoke(this, new PlanChangedEventArgs(_planSteps.ToList(), CurrentStepNumber));
    }

    /// <summary>
    /// Create an execution plan with numbered steps.
    /// This MUST be called before starting any multi-step operation.
    /// </summary>
    /// <param name="steps">Ordered array of step descriptions. Each string is one step.</param>
    /// <returns>Confirmation message with the plan summary.</returns>
    public string SetPlan(string[] steps)
    {
        // On rejection the existing plan and current step are kept unchanged.
        if (steps == null || steps.Length == 0)
            return "ERROR: Plan must have at least one step.";
        
        // StepNumber is always index + 1 (e.g. the third string gets StepNumber 3). GetPlanStatus
        // relies on this to match steps against _currentStepIndex.
        _planSteps = steps.Select((desc, index) => new PlanStep(index + 1, desc, false)).ToList();
        // Reset so the first SetCurrentStep on a new plan doesn't mark one of its steps completed.
        _currentStepIndex = -1; // No step started yet
        
        _logger.LogInformation("Execution plan created with {StepCount} steps", _planSteps.Count);
        foreach (var step in _planSteps)
        {
            _logger.LogDebug("  Plan step {StepNumber}: {Description}", step.StepNumber, step.Description);
        }
        
        RaisePlanChanged();
        return $"Plan created with {_planSteps.Count} steps: {string.Join(" → ", steps)}";
    }
    
    /// <summary>
    /// Set the current step number to indicate which step you're working on.
    /// Call this BEFORE performing work on that step.
    /// </summary>
    /// <param name="stepNumber">The 1-based step number to set as current.</param>
    /// <returns>Confirmation message.</returns>
    public string SetCurrentStep(int stepNumber)
    {
        if (_planSteps.Count == 0)
            return "ERROR: No plan has been set. Call SetPlan first.";
        
        // The range is 1-based; a 3-step plan accepts 1 to 3.
        if (stepNumber < 1 || stepNumber > _planSteps.Count)
            return $"ERROR: Invalid step number {stepNumber}. Plan has {_planSteps.Count} steps.";
        
        // Mark the previously current step as completed
        if (_currentStepIndex >= 0 && _currentStepIndex < _planSteps.Count)
        {
            var prevStep = _planSteps[_currentStepIndex];
            // PlanStep is an immutable record, so the list entry is replaced with an updated copy.
            // Switching to any step marks the previous current one completed, including when
            // jumping backwards. Calling with the current number marks that step completed and
            // leaves it current.
            _planSteps[_currentStepIndex] = prevStep with { IsCompleted = true };
        }
        
        _currentStepIndex = stepNumber - 1;
        var step = _planSteps[_currentStepIndex];
        
        _logger.LogInformation("Current step: {StepNumber}/{TotalSteps} - {Description}", 
            step.StepNumber, _planSteps.Count, step.Description);
        
        RaisePlanChanged();
        return $"Now executing step {stepNumber}: {step.Description}";
    }
    
    /// <summary>
    /// Mark the current step as completed.
    /// </summary>
    /// <returns>Confirmation message with progress status.</returns>
    public string CompleteCurrentStep()
    {
        if (_currentStepIndex < 0 || _currentStepIndex >= _planSteps.Count)
            return "ERROR: No current step to complete.";
        
        _planSteps[_currentStepIndex] = _planSteps[_currentStepIndex] with { IsCompleted = true };
        
        var step = _planSteps[_currentStepIndex];
        // This counts every completed step, not just those up to the current one, because steps
        // can be completed in any order. The index is not advanced, so a repeat call changes no
        // count.
        var completedCount = _planSteps.Count(s => s.IsCompleted);
        var remainingCount = _planSteps.Count - completedCount;
        
        _logger.LogInformation("Completed step {StepNumber}: {Description}. Progress: {CompletedCount}/{TotalCount}",
            step.StepNumber, step.Description, completedCount, _planSteps.Count);
        
        if (remainingCount == 0)
        {
            _logger.LogInformation("All plan steps completed");
        }
        
        RaisePlanChanged();
        return remainingCount > 0 
            ? $"Completed step {step.StepNumber}. {remainingCount} steps remaining."
            : $"Completed step {step.StepNumber}. All steps finished!";
    }
    
    /// <summary>
    /// Get the current plan status.
    /// </summary>
    /// <returns>Plan summary with current progress.</returns>
    public string GetPlanStatus()
    {
        if (_planSteps.Count == 0)
            return "No plan has been set.";
        
        var completedCount = _planSteps.Count(s => s.IsCompleted);
        var lines = new List<string>
        {
            $"Plan Progress: {completedCount}/{_planSteps.Count} steps completed"
        };
        
        foreach (var step in _planSteps)
        {
            // The completed mark wins over the current marker, so a finished current step shows ✅
            // rather than ▶️.
            var status = step.IsCompleted ? "✅" : (_currentStepIndex == step.StepNumber - 1 ? "▶️" : "⬜");
            lines.Add($"  {status} {step.StepNumber}. {step.Description}");
        }
        
        return string.Join("\n", lines);
    }
    
    /// <summary>
    /// Clear the current plan.
    /// </summary>
    public void ClearPlan()
    {
        // A new list is assigned, so lists already returned by PlanSteps keep the old steps.
        _planSteps = new List<PlanStep>();
        _currentStepIndex = -1;
        RaisePlanChanged();
    }
}
