using System.Text;
using Convert2IDML.Utilities;
using SolvoZo.Convert;

namespace SolvoZo.Tests;

/// <summary>
/// The native layer against the reader stand-ins (stubs/NativeStubs.targets puts them beside the
/// tests). These call NativeConverters directly, below the licence check ConvertEngine makes.
/// </summary>
public class NativeConverterTests
{
    static NativeConverterTests() => NativePreloader.SetDllImportResolver();

    /// <summary>A Quark stand-in file: "MMXPR" at offset 2, version 10, three layouts.</summary>
    private static readonly byte[] QuarkWithThreeLayouts = [0, 0, .. "MMXPR"u8, 0x33, 10, 3];

    /// <summary>An InDesign stand-in file: the document GUID followed by "DOCUMENT".</summary>
    private static readonly byte[] InDesignHeader =
    [
        0x06, 0x06, 0xED, 0xF5, 0xD8, 0x1D, 0x46, 0xE5, 0xBD, 0x31, 0xEF, 0xE7, 0xFE, 0x74, 0xB7, 0x1D,
        .. "DOCUMENT"u8,
    ];

    [Theory]
    [InlineData("report.pdf", "%PDF-1.7\n", "idml", 0, "report.idml")]
    [InlineData("report.pdf", "%PDF-1.7\n", "mzjson", 0, "report.mzjson")]
    [InlineData("notes.txt", "plain text", "idml", -1000, "")]
    [InlineData("report.mzjson", """{"document":{}}""", "idml", 0, "report.idml")]
    [InlineData("report.mzjson", """{"document":{}}""", "mzjson", -1001, "report.mzjson")]
    public void Converters_choose_the_reader_by_content(string name, string content, string format, int status, string output)
    {
        var folder = McpSession.TempDirectory();
        var source = Path.Combine(folder, name);
        File.WriteAllText(source, content);
        var outputFolder = Directory.CreateDirectory(Path.Combine(folder, "out")).FullName;
        var progress = new List<int>();

        var result = format == "idml"
            ? NativeConverters.ConvertToIdml(source, outputFolder, "", false, false, progress.Add)
            : NativeConverters.ConvertToMzjson(source, outputFolder, "", false, false, progress.Add);

        Assert.Equal(status, result);
        Assert.Equal(
            output.Length == 0 ? [] : [output],
            Directory.GetFiles(outputFolder).Select(Path.GetFileName));
        // PDF to mzjson runs in IndesignReader while its progress callbacks go to PdfReader.
        if (status == 0 && format == "idml")
            Assert.Equal(100, progress.Last());
    }

    [Fact]
    public void Progress_callbacks_a_reader_still_holds_survive_a_garbage_collection()
    {
        var folder = McpSession.TempDirectory();
        var indesign = Path.Combine(folder, "brochure.indd");
        File.WriteAllBytes(indesign, InDesignHeader);
        var pdf = Path.Combine(folder, "report.pdf");
        File.WriteAllText(pdf, "%PDF-1.7\n");
        var progress = new List<int>();

        Assert.Equal(0, NativeConverters.ConvertToIdml(indesign, folder, "", false, false, progress.Add));
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        // IndesignReader writes the PDF's mzjson and reports progress through the callbacks it was
        // given for the InDesign file.
        Assert.Equal(0, NativeConverters.ConvertToMzjson(pdf, folder, "", false, false, progress.Add));
        Assert.True(File.Exists(Path.Combine(folder, "report.mzjson")));
    }

    [Theory]
    [InlineData("idml", true, "q.idml,q[2].idml,q[3].idml")]
    [InlineData("idml", false, "q.idml")]
    [InlineData("mzjson", true, "q.mzjson,q[2].mzjson,q[3].mzjson")]
    public void All_layouts_reaches_the_quark_reader_and_every_layout_file_is_collected(string format, bool allLayouts, string expected)
    {
        var folder = McpSession.TempDirectory();
        var source = Path.Combine(folder, "q.qxp");
        File.WriteAllBytes(source, QuarkWithThreeLayouts);
        var outputFolder = Directory.CreateDirectory(Path.Combine(folder, "out")).FullName;
        // An older output of another document stays out of the collected leaves.
        File.WriteAllText(Path.Combine(outputFolder, "other." + format), "");

        var result = format == "idml"
            ? NativeConverters.ConvertToIdml(source, outputFolder, "", false, false, null, allLayouts)
            : NativeConverters.ConvertToMzjson(source, outputFolder, "", false, false, null, allLayouts);

        Assert.Equal(0, result);
        Assert.Equal(expected, string.Join(",", ConvertEngine.CollectOutputLeaves(source, outputFolder, format).Select(Path.GetFileName)));
    }

    [Fact]
    public void Output_collection_falls_back_to_the_newest_file_when_the_name_differs()
    {
        var folder = McpSession.TempDirectory();
        File.WriteAllText(Path.Combine(folder, "old.idml"), "");
        File.SetLastWriteTimeUtc(Path.Combine(folder, "old.idml"), DateTime.UtcNow.AddHours(-1));
        File.WriteAllText(Path.Combine(folder, "staged_name.idml"), "");

        Assert.Equal(
            [Path.Combine(folder, "staged_name.idml")],
            ConvertEngine.CollectOutputLeaves(Path.Combine(folder, "report.pdf"), folder, "idml"));
        // A source with an empty stem, or a missing folder, gives no leaves.
        Assert.Empty(ConvertEngine.CollectOutputLeaves(Path.Combine(folder, ".pdf"), folder, "idml"));
        Assert.Empty(ConvertEngine.CollectOutputLeaves(Path.Combine(folder, "report.pdf"), Path.Combine(folder, "missing"), "idml"));
    }
}
