/*
 * Checks the program's sources as text. One test matches each element of MainWindow.xaml that has
 * an x:ConnectionId against the cases in MainWindow.Chrome.cs, and the other collects every string
 * key the code looks up and requires it in both the Czech and the English tables of Strings.cs.
 * Root finds the solution folder, from which every path is built.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Valnenia.Fenrinor.Pdf;

namespace FENRINOR.Tests;

/// <summary>The program's assembly starts the Windows App SDK when it loads, so its files are checked as text here.</summary>
public class ProgramFilesTests
{
    /// <summary>
    /// Computed once, when the class is first used, from the solution folder.
    /// </summary>
    static readonly string App = Path.Combine(Root(), "src", "Valnenia.Fenrinor");

    /// <summary>
    /// Climbs from the test's output folder until a folder holds FENRINOR.sln; if none does, Parent
    /// ends up null and the loop throws.
    /// </summary>
    static string Root()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "FENRINOR.sln"))) folder = folder.Parent!;
        return folder.FullName;
    }

    static string Source(string path) => File.ReadAllText(Path.Combine(App, path));

    [Fact]
    public void EveryElementThatConnectWiresIsInTheMarkupWithItsNameAndType()
    {
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        // Keys each element by its ConnectionId; ToDictionary throws on a repeated id, which fails
        // the test.
        var elements = XDocument.Load(Path.Combine(App, "MainWindow.xaml")).Descendants()
            .Where(e => e.Attribute(x + "ConnectionId") is not null)
            .ToDictionary(e => (string)e.Attribute(x + "ConnectionId")!);
        // Each match captures the case number, the field assigned, the short type name and the
        // rest of the case body up to break, which the event checks below read.
        var cases = Regex.Matches(Source("MainWindow.Chrome.cs"),
            @"case (\d+):\s*this\.(\w+) = WinRT\.CastExtensions\.As<global::[\w.]+\.(\w+)>\(target\);([^}]*?)break;");
        // A changed count means elements were added to or dropped from the wiring.
        Assert.Equal(47, cases.Count);
        Assert.Equal(cases.Select(c => c.Groups[1].Value).Order(), elements.Keys.Order());
        foreach (Match wired in cases)
        {
            var element = elements[wired.Groups[1].Value];
            Assert.Equal((wired.Groups[2].Value, wired.Groups[3].Value), ((string?)element.Attribute(x + "Name"), element.Name.LocalName));
            // An ItemClick handler needs IsItemClickEnabled in the markup and a Drop handler needs
            // AllowDrop, each set to "True".
            if (wired.Groups[4].Value.Contains(".ItemClick +=")) Assert.Equal("True", (string?)element.Attribute("IsItemClickEnabled"));
            if (wired.Groups[4].Value.Contains(".Drop +=")) Assert.Equal("True", (string?)element.Attribute("AllowDrop"));
        }
        // The elements with ids 36 to 39 must carry these Tags in this order.
        Assert.Equal(["thumbs", "outline", "files", "layers"],
            new[] { "36", "37", "38", "39" }.Select(id => (string?)elements[id].Attribute("Tag")));
    }

    [Fact]
    public void EveryKeyTheProgramLooksUpIsInBothLanguages()
    {
        var strings = Source("Strings.cs");
        // Takes the text from the first `from` marker up to the next `to` marker after it and
        // collects every key written as ["Key"] =, so the Czech table ends where the English one
        // starts.
        HashSet<string> Keys(string from, string to)
        {
            int start = strings.IndexOf(from, StringComparison.Ordinal);
            return [.. Regex.Matches(strings[start..strings.IndexOf(to, start, StringComparison.Ordinal)], @"\[""(\w+)""\] =").Select(m => m.Groups[1].Value)];
        }
        var czech = Keys("Czech = new()", "English = new()");
        var english = Keys("English = new()", "public static string Language");
        var code = string.Join("\n", Directory.EnumerateFiles(App, "*.cs").Select(File.ReadAllText));
        // Every PdfOpenError name is also looked up, so each error needs text in both languages.
        var wanted = new HashSet<string>(Enum.GetNames<PdfOpenError>());
        foreach (var pattern in new[]
        {
            @"Strings\.Get\(""(\w+)""\)",                      // literal look-ups
            @"new\(""[\w-]+"", ""[^""]+"", ""(\w+)""",         // command catalogue text keys
            @"\(""[a-z][\w-]*"", ""(\w+)""\)",                 // toolbar flyouts
            @"AddFlyoutButton\(""(\w+)""",
            @"addCrop\(crop, \d+, ""(\w+)""\)",
            @"ViewerTool\.\w+ => ""([A-Z]\w+)"",",              // ToolKey
            @"\(""(Theme\w+)"", ""\w+""\)",                     // ThemeBox
        })
            wanted.UnionWith(Regex.Matches(code, pattern).Select(m => m.Groups[1].Value));
        // Guards the patterns themselves: if one stopped matching the code, its keys would drop
        // out and the checks below would pass without them.
        Assert.Contains("CropOff", wanted);
        Assert.Empty(wanted.Except(czech));
        Assert.Empty(wanted.Except(english));
    }
}
