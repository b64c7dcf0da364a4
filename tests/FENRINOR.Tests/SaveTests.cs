/*
 * Checks that a save writes edits to disk and clears IsDirty, that saving to another path moves
 * the session to that file while the source stays as it was, and that a failed save to another
 * path leaves the session on its original file and content.
 */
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
            Assert.Equal("Remember", Assert.Single(await session.GetAnnotationsAsync(0)).Contents);
        }
        await using var reopened = await OpenTests.Open(path);
        var note = Assert.Single(await reopened.GetAnnotationsAsync(0));
        Assert.Equal("Remember", note.Contents);
    }

    [Fact]
    public async Task SaveAsWritesAFullCopyAndTheSessionMovesToIt()
    {
        var path = TestPdf.Text("Original");
        var copy = TestPdf.NewPath();
        await using var session = await OpenTests.Open(path);
        await session.RotatePageAsync(0, 1);
        // Even with incremental asked for, the new file opens on its own with the rotation, while
        // the source keeps rotation 0.
        await session.SaveAsync(copy, incremental: true);
        Assert.Equal((copy, false, 1), (session.Path, session.IsDirty, (await session.GetPageAsync(0)).Rotation));
        await using (var original = await OpenTests.Open(path))
            Assert.Equal(0, (await original.GetPageAsync(0)).Rotation);
        await using var saved = await OpenTests.Open(copy);
        Assert.Equal(1, (await saved.GetPageAsync(0)).Rotation);
    }

    [Fact]
    public async Task ASaveAsThatCannotReplaceItsTargetLeavesTheSessionOnTheOriginal()
    {
        var path = TestPdf.Text("Original");
        // A folder at the target path makes writing the file fail with an IOException.
        var folder = TestPdf.NewPath();
        Directory.CreateDirectory(folder);
        await using var session = await OpenTests.Open(path);
        await Assert.ThrowsAnyAsync<IOException>(() => session.SaveAsync(folder, incremental: false));
        Assert.Equal(path, session.Path);
        Assert.Equal("Original", (await session.GetTextAsync(0)).Trim());
    }
}
