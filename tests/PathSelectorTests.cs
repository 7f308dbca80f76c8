/*
 * Checks that PathSelector splits a path into bound steps with conditions and an optional index,
 * and that malformed paths throw InvalidPathException with a telling message.
 */
using System.Linq;
using Nornenor.ZalviBex.Server;
using Nornenor.ZalviBex.Server.Utils;
using Xunit;

public class PathSelectorTests
{
    private static string Render(string path)
    {
        return string.Join(" ", new PathSelector(path).BoundConditions.Select(step => step.Bound + ":"
            + string.Join(",", step.Conditions.Select(c => c.Selector + (c.Contains ? "~" : "=") + c.Value))
            + (step.Index == null ? "" : "#" + step.Index)));
    }

    [Theory]
    [InlineData("//Canvas/Button", "Descendant:name=Canvas DirectChild:name=Button")]
    [InlineData("/*/..", "DirectChild: Parent:")]
    [InlineData("//*[@tag=UI][@layer=Default]", "Descendant:tag=UI,layer=Default")]
    [InlineData("//Btn[@component=Button][@id=42][@text=a/b][2]", "Descendant:name=Btn,component=Button,id=42,text=a/b#2")]
    [InlineData("/Root//*[contains(@name,Play)][-1]", "DirectChild:name=Root Descendant:name~Play#-1")]
    public void ParsesEachStep(string path, string expected)
    {
        Assert.Equal(expected, Render(path));
    }

    /// <summary>
    /// Each row pairs a bad path with a fragment of its error message. A second index, an unknown
    /// selector or a missing "]" are rejected rather than ignored.
    /// </summary>
    [Theory]
    [InlineData("", "must start with")]
    [InlineData("Canvas", "must start with")]
    [InlineData("//", "Missing object name")]
    [InlineData("//A/", "Missing object name")]
    [InlineData("//A[@tag=UI", "Missing ]")]
    [InlineData("//A[1]B", "Expected / after ]")]
    [InlineData("//A[@color=red]", "Unknown selector @color")]
    [InlineData("//A[contains(name,x)]", "Expected contains(@selector,value)")]
    [InlineData("//A[@tag]", "Expected @selector=value")]
    [InlineData("//A[x]", "Invalid index")]
    [InlineData("//A[1][2]", "Invalid index")]
    public void RejectsUnreadablePaths(string path, string message)
    {
        Assert.Contains(message, Assert.Throws<InvalidPathException>(() => new PathSelector(path)).Message);
    }
}
