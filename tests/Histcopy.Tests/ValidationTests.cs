/*
 * Checks that Validation.PathName returns absolute paths unchanged, including a trailing
 * separator, and throws for relative paths, doubled separators and names containing a pipe.
 */
using Histcopy.Miscellaneous;

namespace Histcopy.Tests;

public class ValidationTests {
    [Fact]
    public void PathNameAcceptsAbsolutePathsAndChecksEachName() {
        Assert.Equal("/data", Validation.PathName("/data"));
        Assert.Equal("/data/sub/", Validation.PathName("/data/sub/"));
        Assert.ThrowsAny<Exception>(() => Validation.PathName("data/sub"));
        Assert.ThrowsAny<Exception>(() => Validation.PathName("/data//sub"));
        Assert.ThrowsAny<Exception>(() => Validation.PathName("/data/a|b"));
    }
}
