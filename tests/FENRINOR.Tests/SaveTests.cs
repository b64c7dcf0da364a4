using Valnenia.Fenrinor.Pdf;

namespace FENRINOR.Tests;

public class SaveTests
{
    [Fact]
    public async Task ASavedChangeIsInTheReopenedFile()
    {
        var path = TestPdf.Text("Keep me");
        await using (var session = await OpenTests.Open(path))
        {
            await session.AddNoteAsync(0, 100, 100, "Remember");
            Assert.True(session.IsDirty);
            await session.SaveAsync(path, incremental: true);
            Assert.False(session.IsDirty);
        }
        await using var reopened = await OpenTests.Open(path);
        var note = Assert.Single(await reopened.GetAnnotationsAsync(0));
        Assert.Equal("Remember", note.Contents);
    }
}
