/*
 * Calls Program.Main with command-line arguments and captures what it prints, to check the usage
 * text, argument errors, licence refusal and option parsing. RunMain swaps Console.Out for a
 * StringWriter and puts the old writer back in finally, even when Main throws. The last test
 * bypasses Main and applies the property setter directly, then runs the configured Histcopy.
 */
namespace Histcopy.Tests;

public class ProgramTests {
    private static (int ExitCode, string Output) RunMain(params string[] args) {
        var output = Console.Out;
        using var writer = new StringWriter();
        Console.SetOut(writer);
        try {
            return (Program.Main(args), writer.ToString());
        } finally {
            Console.SetOut(output);
        }
    }

    [Fact]
    public void MissingArgumentOrOptionValuePrintsUsageWithDefaults() {
        // Both an empty argument list and a trailing -c with no value must print usage with the
        // default values.
        foreach (var args in new[] { [], new[] { "/tmp", "/tmp", "-c" } }) {
            var (exitCode, output) = RunMain(args);
            Assert.NotEqual(0, exitCode);
            Assert.Contains("使い方: Histcopy SOURCE DESTINATION", output);
            Assert.Contains("-c, -concurrent-files 値  (既定値: 100)", output);
            Assert.Contains("-d, -date-directory-format 値  (既定値: yyyy-MM-dd)", output);
            Assert.Contains("-v, -verify-cycle-days 値  (既定値: 100)", output);
        }
    }

    [Fact]
    public void ArgumentWithDoubleQuotationMarkIsNamed() {
        // A single argument containing a quotation mark and a space must be quoted back in the
        // error, without the usage text.
        var (exitCode, output) = RunMain("/tmp/a\" /tmp/b");
        Assert.NotEqual(0, exitCode);
        Assert.Contains("/tmp/a\" /tmp/b", output);
        Assert.DoesNotContain("使い方", output);
    }

    [Fact]
    public void LicenceIsRefusedBeforeDestinationIsTouched() {
        using var tree = new TestTree("a.txt");
        // The licence file is written into the application base directory and removed in finally
        // so that later tests do not see it.
        var licenseFileName = Path.Combine(AppContext.BaseDirectory, "histcopy-license.xml");
        File.WriteAllText(licenseFileName, "<License><Id>1</Id><Name>Histcopy</Name><Licensee>試用</Licensee><Quantity>1</Quantity>"
            + "<BeginDate>2000-01-01</BeginDate><EndDate>2999-12-31</EndDate><Signature>AAAA</Signature></License>");
        try {
            var (exitCode, output) = RunMain(tree.Source, tree.Destination, "-v", "0");
            Assert.NotEqual(0, exitCode);
            Assert.Contains("有効なライセンスが見つかりません。", output);
            // An empty destination shows that the licence is refused before anything is created
            // there.
            Assert.Empty(Directory.EnumerateFileSystemEntries(tree.Destination));
        } finally {
            File.Delete(licenseFileName);
        }
    }

    [Fact]
    public void LongAndShortOptionsInEitherCaseSetPropertiesThatRunUses() {
        using var tree = new TestTree("a.txt", "skip.tmp");
        var histcopy = new Histcopy();
        // Short and long names are mixed with different letter cases to show that option matching
        // ignores case.
        Program.CreatePropertySetter(histcopy).Set([tree.Source, tree.Destination, "-C", "2", "-date-directory-format", "yyyyMMdd", "-E", @"\.tmp$", "-Verify-Cycle-Days", "0"]);
        Assert.Equal(2, histcopy.ConcurrentFiles);
        Assert.Equal(0, histcopy.VerifyCycleDays);

        Assert.True(TestTree.Run(histcopy));
        // The date format option decides the name of the history directory that holds the log.
        Assert.True(File.Exists(Path.Combine(tree.Destination, ".history", DateTime.Now.ToString("yyyyMMdd"), "histcopy-log.txt")));
        Assert.True(File.Exists(Path.Combine(tree.Destination, "a.txt")));
        Assert.False(File.Exists(Path.Combine(tree.Destination, "skip.tmp")));
    }
}
