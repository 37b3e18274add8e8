/*
 * Drives the printer program end to end as a child process and checks both its console output and
 * the PDFs that appear in the user's PDF folder. Each test builds a JSON job and an image in its
 * own temporary directory and runs the program through mono. Print jobs are then polled for a new
 * PDF, which pdftotext and pdfimages read back. The executable path and the Receipt printer number
 * are static, so they are resolved once, with one `list` run, when the class is first used.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

// Runs the built ThermalPrinterTest.exe under mono against the CUPS "Receipt" PDF printer.
public class ProgramTests
{
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAAAAACMmsGiAAAAD0lEQVR42mNg+A+FDHAWAE/EB/lEbxExAAAAAElFTkSuQmCC";

    /// <summary>
    /// Five levels up from the test output folder is the repository root. The name of the output
    /// folder's parent, the build configuration folder, is reused so the program build matches the
    /// tests' own configuration.
    /// </summary>
    private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/Project_Silent/back_end/responsibles/print/bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48/ThermalPrinterTest.exe"));

    private static readonly string PdfDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

    // The Receipt printer's number in `list`: 1 where it is the only printer.
    private static readonly string Receipt = Regex.Match(RunProgram("list"), @"(\d+): Receipt").Groups[1].Value;

    private readonly string dir = Directory.CreateTempSubdirectory("receipt").FullName;

    private static string Run(string file, params string[] args) => Run(new ProcessStartInfo(file), args);

    private static string Run(ProcessStartInfo info, params string[] args)
    {
        info.RedirectStandardOutput = info.RedirectStandardError = true;
        // ArgumentList passes each argument unchanged, so paths containing spaces need no quoting.
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// The program path becomes mono's first argument, and the test's arguments follow it.
    /// </summary>
    private static string RunProgram(params string[] args) => Run("mono", new[] { Exe }.Concat(args).ToArray());

    /// <summary>
    /// File names carry startX, so two jobs written in one test keep separate files. The $$ raw
    /// string interpolates only double braces, which leaves the single JSON braces literal. Coffee
    /// (0–60) and 3.50 (60–100) share a line because only the second sets IsNewLine. The job ends
    /// with the word "soon", which Print waits for.
    /// </summary>
    private string WriteJob(int startX)
    {
        string image = Path.Combine(dir, "logo.png");
        File.WriteAllBytes(image, Convert.FromBase64String(Png));
        string job = Path.Combine(dir, $"job{startX}.json");
        File.WriteAllText(job, $$"""
            { "StartX": {{startX}}, "StartY": 10, "Data": [
              { "ImagePath": "{{image}}", "ImageWidth": 40, "ImageHeight": 40, "StartX": 0, "EndX": 100, "Align": "center", "IsNewLine": true },
              { "Text": "TITLE", "FontSize": 12, "FontWeight": "bold", "StartX": 0, "EndX": 100, "Align": "center", "IsNewLine": true },
              { "Text": "Coffee", "FontSize": 9, "StartX": 0, "EndX": 60, "Align": "left" },
              { "Text": "3.50", "FontSize": 9, "StartX": 60, "EndX": 100, "Align": "right", "IsNewLine": true },
              { "Text": "Thank you for your visit please come again soon", "FontSize": 9, "FontWeight": "italic", "StartX": 0, "EndX": 100, "IsNewLine": true }
            ] }
            """);
        return job;
    }

    // Prints the job and returns the PDF that CUPS writes for it.
    private string Print(string job)
    {
        // A missing folder counts as having no PDFs.
        string[] Pdfs() => Directory.Exists(PdfDir) ? Directory.GetFiles(PdfDir, "*.pdf") : Array.Empty<string>();
        // This snapshot is taken before printing, so only a file that appears afterwards is taken
        // as this job's output.
        var before = Pdfs();
        Assert.Contains("Print job sent successfully.", RunProgram("print", Receipt, job));
        // Polls every 500 ms, up to 120 times (about a minute), before giving up.
        for (int i = 0; i < 120; i++)
        {
            Thread.Sleep(500);
            var pdf = Pdfs().Except(before).FirstOrDefault();
            // A new file may exist before its text can be read. Requiring the job's last word
            // ensures the whole job has been extracted.
            if (pdf != null && Run("pdftotext", pdf, "-").Contains("soon")) return pdf;
        }
        throw new TimeoutException("No PDF from the Receipt printer in " + PdfDir);
    }

    // Each word's xMin in the PDF, by word.
    private static Dictionary<string, double> WordsLeft(string pdf) =>
        Regex.Matches(Run("pdftotext", "-bbox", pdf, "-"), "<word xMin=\"([0-9.]+)\"[^>]*>([^<]+)</word>")
            .GroupBy(m => m.Groups[2].Value)
            .ToDictionary(g => g.Key, g => double.Parse(g.First().Groups[1].Value, CultureInfo.InvariantCulture));

    [Fact]
    public void NoArgumentsPrintsUsage()
    {
        Assert.Equal("Usage: ThermalPrinterTest.exe <list | print> [printer_index] [json_file_path]", RunProgram().Trim());
    }

    [Fact]
    public void ListNumbersPrintersFromOne()
    {
        string output = RunProgram("list");
        Assert.StartsWith("Available printers:\n1: ", output);
        Assert.Contains(": Receipt\n", output);

        // CUPS_SERVER points at a socket path inside the test's empty temporary directory, so no
        // server answers.
        var noCups = new ProcessStartInfo("mono") { Environment = { ["CUPS_SERVER"] = Path.Combine(dir, "no-cups.sock") } };
        Assert.Equal("No printers found.", Run(noCups, Exe, "list").Trim());
    }

    [Fact]
    public void PrintLaysOutImageAndTexts()
    {
        string pdf = Print(WriteJob(0));

        // Layout mode keeps words on one line in one output line. Blank lines are dropped, and the
        // image yields no text. The long italic line is expected to wrap into two lines.
        var lines = Run("pdftotext", "-layout", pdf, "-").Split('\n').Select(l => l.Trim()).Where(l => l != "").ToList();
        Assert.Equal("TITLE", lines[0]);
        Assert.Matches("^Coffee +3.50$", lines[1]);
        Assert.StartsWith("Thank you", lines[2]);
        Assert.EndsWith("soon", lines[3]);
        Assert.Contains(" image ", Run("pdfimages", "-list", pdf));

        var left = WordsLeft(pdf);
        // Both words start at item StartX 0, so a larger xMin for the title shows centring.
        Assert.True(left["TITLE"] > left["Coffee"], "the title is centred");
        Assert.True(left["3.50"] > left["TITLE"], "the price is right-aligned");
    }

    [Fact]
    public void PrintOffsetsItemsByTheJobStartX()
    {
        double plain = WordsLeft(Print(WriteJob(0)))["Coffee"];
        double shifted = WordsLeft(Print(WriteJob(50)))["Coffee"];
        // A job StartX of 50 must move Coffee more than 20 PDF units to the right.
        Assert.True(shifted > plain + 20, $"Coffee at {shifted}, without a margin at {plain}");
    }

    [Theory]
    [InlineData("print", "one", "job0.json", "Invalid printer index or JSON file path.")]
    [InlineData("print", "1", "missing.json", "Invalid printer index or JSON file path.")]
    [InlineData("print", "0", "job0.json", "Invalid printer index.")]
    [InlineData("print", "99", "job0.json", "Invalid printer index.")]
    [InlineData("scan", "1", "job0.json", "Invalid command or arguments.")]
    public void BadArgumentsAreReported(string command, string index, string job, string message)
    {
        // Writes job0.json so that each case fails only on the argument it tests; missing.json is
        // never written.
        WriteJob(0);
        Assert.Equal(message, RunProgram(command, index, Path.Combine(dir, job)).Trim());
    }
}
