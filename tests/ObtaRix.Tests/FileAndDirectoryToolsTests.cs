/*
 * Tests the file and directory tools as the dependency container hands them out, each test
 * pointing them at a fresh tree of five files over two nested levels. CreateTools builds a new
 * provider, sets one ChatContext holding the working folder and the selected names on both tools,
 * and returns them. The tools answer with JSON strings, which Parse and Names read back. Paths in
 * the answers are relative to the working folder and use forward slashes. Errors come back as JSON
 * fields or as thrown exceptions, depending on the tool and the call.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ObtaRix.AppCore.Models;
using ObtaRix.AppCore.Services.Implementation;

namespace ObtaRix.Tests;

/// <summary>
/// The file and directory tools, resolved as AddCoreServices registers them, with a ChatContext set as ChatService sets it.
/// </summary>
public class FileAndDirectoryToolsTests
{
    /// <summary>
    /// Three top-level files, one in sub and one in sub/deeper; the counts below depend on this
    /// layout.
    /// </summary>
    private readonly string _folder = TestEnvironment.CreateFolder(
        ("a.txt", "alpha"),
        ("b.csv", "x,y"),
        ("report.xlsx", "not really excel"),
        ("sub/c.txt", "gamma"),
        ("sub/deeper/d.txt", "delta"));

    private (FileTools Files, DirectoryTools Directories) CreateTools(params string[] selected)
    {
        var services = TestEnvironment.BuildServices();
        // Selected names are paths relative to the working folder.
        var context = new ChatContext(_folder, selected);
        var files = services.GetRequiredService<FileTools>();
        var directories = services.GetRequiredService<DirectoryTools>();
        files.Context = context;
        directories.Context = context;
        return (files, directories);
    }

    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Sorted, so the assertions do not depend on the order in which the tools list files.
    /// </summary>
    private static string[] Names(JsonElement root, string list = "Files") =>
        root.GetProperty(list).EnumerateArray().Select(f => f.GetProperty("Name").GetString()!).Order().ToArray();

    [Fact]
    public void ListFiles_FiltersByPatternSubfoldersAndSelection()
    {
        // A second a.txt under sub checks that the selection matches the relative path, not just
        // the file name.
        File.WriteAllText(Path.Combine(_folder, "sub", "a.txt"), "same name, not selected");
        var (tools, _) = CreateTools("a.txt");

        Assert.Equal(new[] { "a.txt" }, Names(Parse(tools.ListFiles(false, false, "*.txt"))));
        Assert.Equal(new[] { "a.txt", "sub/a.txt", "sub/c.txt", "sub/deeper/d.txt" }, Names(Parse(tools.ListFiles(false, true, "*.txt"))));
        // With selection on, sub/a.txt is left out even though includeSubfolders is true.
        Assert.Equal(new[] { "a.txt" }, Names(Parse(tools.ListFiles(true, true, "*"))));
        Assert.Equal(1, tools.CountFiles(true, true, "*"));

        var selected = Parse(tools.ListFiles(true, false, "*"));
        Assert.Equal(new[] { "a.txt" }, Names(selected));
        Assert.Equal(1, selected.GetProperty("FileCount").GetInt32());
        Assert.Equal(_folder, selected.GetProperty("WorkingFolder").GetString());
    }

    [Fact]
    public void CountFiles_AndGetCurrentDirectory_AnswerForTheWorkingFolder()
    {
        var (tools, _) = CreateTools("a.txt", "b.csv");

        // Three top-level files; with subfolders, *.txt matches a.txt, sub/c.txt and
        // sub/deeper/d.txt.
        Assert.Equal(3, tools.CountFiles(false, false, "*"));
        Assert.Equal(3, tools.CountFiles(false, true, "*.txt"));
        // Two files are selected, so the count is 2 with the pattern *.
        Assert.Equal(2, tools.CountFiles(true, false, "*"));
        Assert.Equal(_folder, Parse(tools.GetCurrentDirectory()).GetProperty("WorkingFolder").GetString());
    }

    [Fact]
    public void ReadFileContent_ReadsTextAndTruncates()
    {
        // 1500 characters, more than the 1000 that the truncated read below returns.
        File.WriteAllText(Path.Combine(_folder, "long.md"), new string('x', 1500));
        var (tools, _) = CreateTools();

        var text = Parse(tools.ReadFileContent("sub/c.txt"));
        Assert.Equal("gamma", text.GetProperty("Content").GetString());
        Assert.False(text.GetProperty("Truncated").GetBoolean());

        // maxChars is clamped to at least 1000
        var truncated = Parse(tools.ReadFileContent("long.md", 10));
        Assert.True(truncated.GetProperty("Truncated").GetBoolean());
        // Length reports the 1000 characters returned, not the file's 1500.
        Assert.Equal(1000, truncated.GetProperty("Length").GetInt32());
    }

    [Fact]
    public void ReadFileContent_RefusesOutsidePathsBinaryAndMissingFiles()
    {
        var (tools, _) = CreateTools();

        // A parent-relative path and an absolute path, even one inside the folder, are both
        // refused with a security error.
        Assert.StartsWith("Security", Parse(tools.ReadFileContent("../secret.txt")).GetProperty("Error").GetString());
        Assert.StartsWith("Security", Parse(tools.ReadFileContent(Path.Combine(_folder, "a.txt"))).GetProperty("Error").GetString());

        // Judged by extension alone: the file holds plain text, yet the xlsx name makes it binary,
        // and the answer suggests a library to use instead.
        var binary = Parse(tools.ReadFileContent("report.xlsx"));
        Assert.Contains("Cannot read binary file", binary.GetProperty("Error").GetString());
        Assert.Contains("xlsx (SheetJS)", binary.GetProperty("Suggestion").GetString());

        // The missing path is echoed back as given.
        Assert.Equal("File not found: nope.txt", Parse(tools.ReadFileContent("nope.txt")).GetProperty("Error").GetString());
    }

    [Fact]
    public void ReadMultipleFiles_ReadsSelectedTextAndFlagsBinary()
    {
        var (tools, _) = CreateTools("a.txt", "report.xlsx");

        // Keyed by FileName, so the checks do not depend on order.
        var files = Parse(tools.ReadMultipleFiles(true, 10000)).GetProperty("Files").EnumerateArray()
            .ToDictionary(f => f.GetProperty("FileName").GetString()!);

        Assert.Equal(new[] { "a.txt", "report.xlsx" }, files.Keys.Order());
        Assert.Equal("alpha", files["a.txt"].GetProperty("Content").GetString());
        // A binary file appears with a Reason and does not fail the whole call.
        Assert.StartsWith("Binary file", files["report.xlsx"].GetProperty("Reason").GetString());

        var all = Parse(tools.ReadMultipleFiles(false, 10000));
        // Without selection, only the three top-level files are read; subfolders are not included.
        Assert.Equal(3, all.GetProperty("FileCount").GetInt32());
    }

    [Fact]
    public void ListAndCountDirectories_WithAndWithoutSubfolders()
    {
        var (_, tools) = CreateTools();

        var top = Parse(tools.ListDirectories(false));
        // Only sub is at the top level, and its FileCount counts c.txt alone, not d.txt in
        // sub/deeper.
        Assert.Equal(1, top.GetProperty("TotalDirectories").GetInt32());
        var sub = top.GetProperty("Directories")[0];
        Assert.Equal("sub", sub.GetProperty("Path").GetString());
        Assert.Equal(1, sub.GetProperty("FileCount").GetInt32());

        var all = Parse(tools.ListDirectories(true));
        Assert.Contains("sub/deeper", all.GetProperty("Directories").EnumerateArray().Select(d => d.GetProperty("Path").GetString()));

        Assert.Equal(1, tools.CountDirectories(false));
        // With subfolders, sub and sub/deeper make 2.
        Assert.Equal(2, tools.CountDirectories(true));
    }

    [Fact]
    public void Tools_WithoutContextOrFolder_AnswerErrors()
    {
        var services = TestEnvironment.BuildServices();
        var files = services.GetRequiredService<FileTools>();

        // ListFiles reports a missing context in its returned text, while DirectoryTools throws
        // InvalidOperationException.
        Assert.Contains("No context set", files.ListFiles());
        Assert.Throws<InvalidOperationException>(() => services.GetRequiredService<DirectoryTools>().CountDirectories());

        // A missing folder, its Windows-style path in the error message
        files.Context = new ChatContext(Path.Combine(_folder, @"C:\Users\gone"));
        // ListFiles puts the failure in a lowercase error field, unlike the Error field that
        // ReadFileContent uses.
        Assert.StartsWith("Failed to list files", Parse(files.ListFiles()).GetProperty("error").GetString());
        // For the same missing folder, CountFiles throws instead of answering with JSON.
        Assert.Throws<InvalidOperationException>(() => files.CountFiles());
    }
}
