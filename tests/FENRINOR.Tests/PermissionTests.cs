/*
 * Opens a file encrypted by qpdf with an empty user password and flags that allow only full
 * printing, then checks the reported permissions and that rotating, adding a note and filling a
 * field each throw InvalidOperationException without marking the session dirty.
 */
using Valnenia.Fenrinor.Pdf;

namespace FENRINOR.Tests;

public class PermissionTests
{
    [Fact]
    public async Task AFileThatForbidsChangesRefusesThemAndSaysWhatItAllows()
    {
        // The empty user password lets the file open without asking; the owner password is never
        // given.
        var path = TestPdf.Qpdf(TestPdf.Text("Locked"), "--encrypt", "", "owner", "256",
            "--print=full", "--extract=n", "--modify=none", "--annotate=n", "--form=n", "--");
        await using var session = await OpenTests.Open(path);
        Assert.Equal((true, false, false, false, false, true),
            (session.CanPrint, session.CanCopy, session.CanModify, session.CanAnnotate, session.CanFillForm, session.IsEncrypted));
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.RotatePageAsync(0, 1));
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.AddNoteAsync(0, 10, 10, "no"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.SetFieldTextAsync(0, 0, "no"));
        Assert.False(session.IsDirty);
    }
}
