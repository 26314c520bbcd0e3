/*
 * Checks ThrowIfNull on a value and on a task. A non-null value comes back unchanged, and null
 * throws ArgumentNullException with ParamName set to the name passed in.
 */
using ObtaRix.Shared;

namespace ObtaRix.Tests;

public class ValidationExtensionsTests
{
    [Fact]
    public async Task ThrowIfNull_PassesValuesAndThrowsForNull()
    {
        string? present = "value";
        string? missing = null;

        Assert.Equal("value", present.ThrowIfNull());
        Assert.Equal("value", await Task.FromResult<string?>(present).ThrowIfNull());
        Assert.Equal("folder", Assert.Throws<ArgumentNullException>(() => missing.ThrowIfNull("folder")).ParamName);
        Assert.Equal("result", (await Assert.ThrowsAsync<ArgumentNullException>(() => Task.FromResult(missing).ThrowIfNull("result"))).ParamName);
    }
}
