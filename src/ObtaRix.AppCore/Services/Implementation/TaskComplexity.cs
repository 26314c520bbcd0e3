/*
 * Declares a four-level complexity scale whose zero value means unset.
 */
namespace ObtaRix.AppCore.Services.Implementation;

/// <summary>
/// Unknown = 0 makes default(TaskComplexity) Unknown; the others are numbered 1 to 3.
/// </summary>
public enum TaskComplexity { Unknown = 0, Low, Medium, Advanced }
