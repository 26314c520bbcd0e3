/*
 * Null guards written as extension methods, so a call can be chained and returns the value itself;
 * the NotNull attributes let nullable analysis treat the value as non-null afterwards.
 */
namespace ObtaRix.Shared;

public static class ValidationExtensions
{
    [return: System.Diagnostics.CodeAnalysis.NotNull]
    public static T ThrowIfNull<T>([System.Diagnostics.CodeAnalysis.NotNull] this T? v) => v ?? throw new ArgumentNullException(nameof(v));

    /// <summary>
    /// The text goes to ArgumentNullException's one-argument constructor, which takes it as the
    /// parameter name.
    /// </summary>
    [return: System.Diagnostics.CodeAnalysis.NotNull]
    public static T ThrowIfNull<T>([System.Diagnostics.CodeAnalysis.NotNull] this T? v, string errorMessage) => v ?? throw new ArgumentNullException(errorMessage);

    /// <summary>
    /// The Task overloads await first, so the check applies to the result.
    /// </summary>
    [return: System.Diagnostics.CodeAnalysis.NotNull]
    public static async Task<T> ThrowIfNull<T>([System.Diagnostics.CodeAnalysis.NotNull] this Task<T?> v)
    {
        return await v ?? throw new ArgumentNullException(nameof(v));
    }

    [return: System.Diagnostics.CodeAnalysis.NotNull]
    public static async Task<T> ThrowIfNull<T>([System.Diagnostics.CodeAnalysis.NotNull] this Task<T?> v, string errorMessage)
    {
        return await v ?? throw new ArgumentNullException(errorMessage);
    }
}
