/*
 * Exercises the plan and question tools directly. PlanTools answers text and raises PlanChanged
 * for each plan change made here. AskUserTools raises QuestionAsked and waits on the
 * TaskCompletionSource carried in the event. Once that source is completed, it raises
 * QuestionDismissed and returns the answer.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ObtaRix.AppCore.Services.Implementation;

namespace ObtaRix.Tests;

/// <summary>
/// The plan and question tools, created as ChatService creates them for each message.
/// </summary>
public class PlanAndAskUserToolsTests
{
    [Fact]
    public void Plan_StepsProgressAndPlanChangedCarriesThem()
    {
        var tools = new PlanTools(NullLogger<PlanTools>.Instance);
        var events = new List<PlanChangedEventArgs>();
        tools.PlanChanged += (_, e) => events.Add(e);

        // A new plan has no current step, so CurrentStepNumber is null.
        Assert.StartsWith("Plan created with 3 steps", tools.SetPlan(new[] { "Read", "Process", "Write" }));
        Assert.Equal(3, events[^1].Steps.Count);
        Assert.Null(events[^1].CurrentStepNumber);

        Assert.Equal("Now executing step 1: Read", tools.SetCurrentStep(1));
        // Moving from step 1 to step 2 marks step 1 completed, while step 2 is current but not
        // completed.
        Assert.Equal("Now executing step 2: Process", tools.SetCurrentStep(2));
        Assert.True(events[^1].Steps[0].IsCompleted); // the step before is marked completed
        Assert.False(events[^1].Steps[1].IsCompleted);
        Assert.Equal(2, events[^1].CurrentStepNumber);

        // Completing step 2 leaves 1 of 3 steps. Steps 1 and 2 are now done, giving 2/3.
        Assert.Equal("Completed step 2. 1 steps remaining.", tools.CompleteCurrentStep());
        Assert.Equal(
            "Plan Progress: 2/3 steps completed\n  ✅ 1. Read\n  ✅ 2. Process\n  ⬜ 3. Write",
            tools.GetPlanStatus());

        tools.SetCurrentStep(3);
        Assert.Equal("Completed step 3. All steps finished!", tools.CompleteCurrentStep());
        // Six events, one for each call that changed the plan: SetPlan, three SetCurrentStep calls
        // and two CompleteCurrentStep calls. GetPlanStatus raises none.
        Assert.Equal(6, events.Count);
    }

    [Fact]
    public void Plan_AnswersErrorsForMisuse()
    {
        var tools = new PlanTools(NullLogger<PlanTools>.Instance);

        Assert.Equal("No plan has been set.", tools.GetPlanStatus());
        // Misuse answers text beginning with "ERROR:" rather than throwing.
        Assert.Equal("ERROR: No plan has been set. Call SetPlan first.", tools.SetCurrentStep(1));
        Assert.Equal("ERROR: No current step to complete.", tools.CompleteCurrentStep());
        Assert.Equal("ERROR: Plan must have at least one step.", tools.SetPlan(Array.Empty<string>()));

        tools.SetPlan(new[] { "Only" });
        Assert.Equal("ERROR: Invalid step number 2. Plan has 1 steps.", tools.SetCurrentStep(2));
        // The rejected step 2 did not become current, so there is still nothing to complete.
        Assert.Equal("ERROR: No current step to complete.", tools.CompleteCurrentStep());
    }

    [Fact]
    public async Task AskUser_RaisesTheQuestionAndReturnsTheAnswer()
    {
        var tools = new AskUserTools(NullLogger<AskUserTools>.Instance);
        QuestionAskedEventArgs? asked = null;
        var dismissed = false;
        tools.QuestionAsked += (_, e) =>
        {
            asked = e;
            // The handler answers at once by completing ResponseSource with the second option,
            // which AskUser then returns.
            e.ResponseSource.TrySetResult(e.Options[1]);
        };
        tools.QuestionDismissed += (_, _) => dismissed = true;

        var answer = await tools.AskUser("Which naming?", new[] { "dates", "titles" });

        Assert.Equal("titles", answer);
        Assert.Equal("Which naming?", asked!.Question);
        Assert.Equal(new[] { "dates", "titles" }, asked.Options);
        Assert.True(dismissed);
    }

    [Fact]
    public async Task AskUser_CancelledWaitStopsTheTool()
    {
        using var cts = new CancellationTokenSource();
        var tools = new AskUserTools(NullLogger<AskUserTools>.Instance) { CancellationToken = cts.Token };
        // Cancelling inside the handler makes AskUser throw OperationCanceledException.
        // AskQuestionAsync, with the token already cancelled, returns null instead.
        tools.QuestionAsked += (_, _) => cts.Cancel();

        await Assert.ThrowsAsync<OperationCanceledException>(() => tools.AskUser("Go on?", new[] { "yes", "no" }));
        Assert.Null(await tools.AskQuestionAsync("Go on?", new[] { "yes", "no" }));
    }
}
