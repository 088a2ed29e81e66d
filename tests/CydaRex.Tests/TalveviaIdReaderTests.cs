/*
 * Checks the reader end to end on temporary files. A file that starts with the document header
 * bytes converts: the call returns 0 and writes a zip with the same base name and an .idml
 * extension. That zip's first entry is the mimetype. A file with other content returns -1 and
 * leaves no output. Each call gets a fresh GUID string as its third argument.
 */
using System.IO.Compression;
using CydaRex;

namespace CydaRex.Tests;

public sealed class TalveviaIdReaderTests : IDisposable
{
    private static readonly byte[] InDesignHeader =
    [
        0x06, 0x06, 0xED, 0xF5, 0xD8, 0x1D, 0x46, 0xE5, 0xBD, 0x31, 0xEF, 0xE7, 0xFE, 0x74, 0xB7, 0x1D,
        .. "DOCUMENT"u8,
    ];

    private readonly string _dir = Directory.CreateTempSubdirectory("cydarex-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void InDesignFileIsConvertedToIdml()
    {
        var input = Path.Combine(_dir, "brochure.indd");
        File.WriteAllBytes(input, InDesignHeader);

        var result = new TalveviaIdReader().ConvertInDesignFile(input, _dir, Guid.NewGuid().ToString());

        Assert.Equal(0, result);
        using var idml = ZipFile.OpenRead(Path.Combine(_dir, "brochure.idml"));
        // The mimetype has to be the first entry, so the test reads Entries[0] instead of
        // searching by name.
        var mimetype = idml.Entries[0];
        Assert.Equal("mimetype", mimetype.FullName);
        using var reader = new StreamReader(mimetype.Open());
        Assert.Equal("application/vnd.adobe.indesign-idml-package", reader.ReadToEnd());
    }

    [Fact]
    public void OtherFileIsRefused()
    {
        var input = Path.Combine(_dir, "notes.indd");
        File.WriteAllText(input, "%PDF-1.7 not an InDesign document");

        var result = new TalveviaIdReader().ConvertInDesignFile(input, _dir, Guid.NewGuid().ToString());

        Assert.Equal(-1, result);
        Assert.False(File.Exists(Path.Combine(_dir, "notes.idml")));
    }
}
