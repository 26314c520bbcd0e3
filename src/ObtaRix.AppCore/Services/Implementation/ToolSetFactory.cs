/*
 * Builds the list of AI tools given to a chat model, where each entry wraps one method of the
 * passed tool objects with AIFunctionFactory.Create under a tool name and a description. The name
 * and description are what the model reads when it chooses a tool. Each lambda's parameter names
 * and types become that tool's argument schema. Renaming a lambda parameter therefore changes what
 * the model must send and can put it out of step with the description text. The lambdas capture
 * the passed instances, so all tools from one Create call share those objects' state.
 */
using Microsoft.Extensions.AI;

using System;
using System.Collections.Generic;

namespace ObtaRix.AppCore.Services.Implementation;

/// <summary>
/// Shared tool set factory — creates the AI tools used by DocMorph and SkyDocs.
/// </summary>
public static class ToolSetFactory
{
    /// <summary>
    /// Creates the standard tool set shared by both DocMorph and SkyDocs.
    /// </summary>
    public static IList<AITool> Create(
        FileTools fileTools,
        ScriptingTools scriptingTools,
        PlanTools planTools,
        DirectoryTools directoryTools,
        AskUserTools askUserTools)
    {
        // A new list is built on every call. Some tools depend on call order on the same object.
        // ExecuteScript returns only a status word, and GetScriptError and GetScriptOutput then
        // read what scriptingTools kept from the last run. The plan descriptions tell the model to
        // call SetPlan first, then SetCurrentStep with a 1-based number and CompleteCurrentStep
        // for each step. ExecuteScript and AskUser wrap async methods, so their tool result is the
        // awaited value and the tool call finishes only when that task completes.
        return new List<AITool>
        {
            AIFunctionFactory.Create(
                (bool selectedOnly, bool includeSubfolders, string pattern) => fileTools.ListFiles(selectedOnly, includeSubfolders, pattern),
                "ListFiles",
                "Lists files in the current working directory with their names and sizes. " +
                "Parameters: selectedOnly (true to list only selected files, false to list all), " +
                "includeSubfolders (true to include files from all subdirectories recursively, false for top-level only), " +
                "pattern (glob filter like '*.txt', '*.xlsx', 'report*.*', default '*' for all files)."),

            AIFunctionFactory.Create(
                () => fileTools.GetCurrentDirectory(),
                "GetCurrentDirectory",
                "Gets the current working directory path"),

            AIFunctionFactory.Create(
                (bool selectedOnly, bool includeSubfolders, string pattern) => fileTools.CountFiles(selectedOnly, includeSubfolders, pattern),
                "CountFiles",
                "Counts the number of files in the current directory. " +
                "Parameters: selectedOnly (true to count only selected files, false to count all), " +
                "includeSubfolders (true to count files in all subdirectories recursively, false for top-level only), " +
                "pattern (glob filter like '*.txt', '*.xlsx', default '*' for all files)."),

            AIFunctionFactory.Create(
                (string fileName, int maxChars) => fileTools.ReadFileContent(fileName, maxChars),
                "ReadFileContent",
                "Reads text content from a file. Use for tasks requiring content analysis like " +
                "summarizing, renaming based on content, or extracting information. " +
                "Only works with text files (.txt, .csv, .json, .xml, .md, etc.). " +
                "For binary files (.xlsx, .docx, .pdf), use ExecuteScript instead. " +
                "Parameters: fileName (required), maxChars (optional, default 50000)."),

            AIFunctionFactory.Create(
                (bool selectedOnly, int maxCharsPerFile) => fileTools.ReadMultipleFiles(selectedOnly, maxCharsPerFile),
                "ReadMultipleFiles",
                "Reads content from multiple text files at once. Use for batch content analysis " +
                "like renaming files based on content or creating summaries. " +
                "Parameters: selectedOnly (true for selected files only), maxCharsPerFile (default 10000)."),

            AIFunctionFactory.Create(
                async (string jsCode) => await scriptingTools.ExecuteScript(jsCode),
                "ExecuteScript",
                "Executes a JavaScript/TypeScript script in an isolated environment. " +
                "The script can use pre-cached libraries: xlsx (SheetJS for Excel), pdf-lib (PDF creation/editing), docx (Word documents). " +
                "Scripts have access to WORKING_DIRECTORY and SELECTED_FILES variables. " +
                "Use console.log() or log() for output. Returns 'SUCCESS' if completed, or 'ERROR' if failed."),

            AIFunctionFactory.Create(
                () => scriptingTools.GetScriptError(),
                "GetScriptError",
                "Gets detailed error information from the last script execution. Returns empty string if last script succeeded."),

            AIFunctionFactory.Create(
                () => scriptingTools.GetScriptOutput(),
                "GetScriptOutput",
                "Gets output from the last script execution. Scripts can use console.log() or log() function to write output."),

            AIFunctionFactory.Create(
                (string[] steps) => planTools.SetPlan(steps),
                "SetPlan",
                "Creates an execution plan with ordered steps. Use for complex tasks that require multiple operations. " +
                "Parameter: steps (array of step descriptions in order). Example: [\"Read input files\", \"Process data\", \"Generate output\"]"),

            AIFunctionFactory.Create(
                (int stepNumber) => planTools.SetCurrentStep(stepNumber),
                "SetCurrentStep",
                "Sets the current step being executed (1-based). Call this when starting each step of the plan."),

            AIFunctionFactory.Create(
                () => planTools.CompleteCurrentStep(),
                "CompleteCurrentStep",
                "Marks the current step as completed. Call this after finishing each step."),

            AIFunctionFactory.Create(
                () => planTools.GetPlanStatus(),
                "GetPlanStatus",
                "Gets the current plan status showing completed and remaining steps."),

            AIFunctionFactory.Create(
                (bool includeSubfolders) => directoryTools.ListDirectories(includeSubfolders),
                "ListDirectories",
                "Lists subdirectories in the current working directory with file counts. " +
                "Parameters: includeSubfolders (true to list all subdirectories recursively, false for immediate subdirectories only)."),

            AIFunctionFactory.Create(
                (bool includeSubfolders) => directoryTools.CountDirectories(includeSubfolders),
                "CountDirectories",
                "Counts the number of subdirectories in the current working directory. " +
                "Parameters: includeSubfolders (true to count all subdirectories recursively, false for immediate subdirectories only)."),

            AIFunctionFactory.Create(
                async (string question, string[] options) => await askUserTools.AskUser(question, options),
                "AskUser",
                "Asks the user a question and waits for their response. Use when you need user input to decide how to proceed, " +
                "such as choosing between naming conventions, file grouping strategies, or confirming an action. " +
                "Parameters: question (the question text to display), options (array of 2-5 possible answers for the user to pick from). " +
                "Returns the selected option text.")
        };
    }
}
