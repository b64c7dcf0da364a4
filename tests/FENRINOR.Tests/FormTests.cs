using Valnenia.Fenrinor.Pdf;

namespace FENRINOR.Tests;

public class FormTests
{
    static string FormPdf()
    {
        // Objects 4 and 5: the page and its content; 6 a text field; 7 a check box with its two looks, 8 and 9.
        var objects = TestPdf.TextObjects(["Form"],
            "/AcroForm << /Fields [6 0 R 7 0 R] /DR << /Font << /Helv 3 0 R >> >> /DA (/Helv 12 Tf 0 g) >>",
            "/Annots [6 0 R 7 0 R]");
        // Object 6.
        objects.Add("<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /V (Ann) /Rect [72 600 272 624] /P 4 0 R /F 4 /DA (/Helv 12 Tf 0 g) >>");
        // Object 7. Its /AP /N names the on look Yes and the off look Off.
        objects.Add("<< /Type /Annot /Subtype /Widget /FT /Btn /T (agree) /V /Off /AS /Off /Rect [72 500 92 520] /P 4 0 R /F 4 /AP << /N << /Yes 8 0 R /Off 9 0 R >> >> >>");
        objects.Add("<< /Type /XObject /Subtype /Form /BBox [0 0 20 20] /Length 15 >>\nstream\n0 0 20 20 re f\nendstream");
        objects.Add("<< /Type /XObject /Subtype /Form /BBox [0 0 20 20] /Length 0 >>\nstream\n\nendstream");
        return TestPdf.Write([.. objects]);
    }

    [Fact]
    public async Task FieldsAreListedATextFieldTakesAValueAndACheckBoxTicks()
    {
        var path = FormPdf();
        await using var session = await OpenTests.Open(path);
        var fields = await session.GetFieldsAsync(0);
        Assert.Equal([("name", 6, "Ann", false), ("agree", 2, "Off", false)],
            fields.Select(f => (f.Name, f.Kind, f.Value, f.Checked)));
        await session.SetFieldTextAsync(0, fields[0].Index, "Bob");
        await session.RenderPageAsync(0, 0, 1.0, false);
        // (82, 510) is the centre of the check box's rectangle [72 500 92 520].
        await session.ToggleFieldAsync(0, 82, 510);
        fields = await session.GetFieldsAsync(0);
        Assert.Equal("Bob", fields[0].Value);
        Assert.True(fields[1].Checked);
        // A full save must keep both edits. The ticked box then reads Yes, the name of its on
        // appearance.
        await session.SaveAsync(path, incremental: false);
        Assert.Equal([("Bob", false), ("Yes", true)], (await session.GetFieldsAsync(0)).Select(f => (f.Value, f.Checked)));
    }
}
