/*
 * Builds a one-page PDF with a signature field, signs its byte range with a fresh self-signed RSA
 * certificate as a detached CMS, and checks what GetSignaturesAsync reports. Variants start the
 * range at byte 1, change a signed byte after signing, or append bytes after the signed end, each
 * of which must change the status.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Valnenia.Fenrinor.Pdf;

namespace FENRINOR.Tests;

public class SignatureTests
{
    /// <summary>
    /// Four 10-digit fields, the same length as the filled range, so writing the real range moves
    /// no other byte.
    /// </summary>
    const string Range = "[0000000000 0000000000 0000000000 0000000000]";

    /// <summary>A PDF signed by a self-signed certificate over its byte range, which starts at <paramref name="first"/>;
    /// <paramref name="appended"/> is written after the signed bytes.</summary>
    static string Signed(int first = 0, bool tamper = false, string appended = "")
    {
        // Objects 1 to 5 come from TextObjects for one page, so the widget added next is object 6
        // and the signature dictionary object 7.
        var objects = TestPdf.TextObjects(["Hello"], "/AcroForm << /Fields [6 0 R] /SigFlags 3 >>", "/Annots [6 0 R]");
        objects.Add("<< /Type /Annot /Subtype /Widget /FT /Sig /T (Sig1) /V 7 0 R /Rect [0 0 0 0] /P 4 0 R /F 132 >>");
        // 8192 hex zeros reserve room for 4096 bytes of encoded CMS.
        objects.Add($"<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached /Reason (Approved) /M (D:20261210120000+00'00') /ByteRange {Range} /Contents <{new string('0', 8192)}> >>");
        var pdf = TestPdf.Build(objects);
        var text = Encoding.Latin1.GetString(pdf);
        // "/Contents " is 10 characters, so open is the index of '<'; close is the index just past
        // '>'.
        int open = text.IndexOf("/Contents <", StringComparison.Ordinal) + 10, close = text.IndexOf('>', open) + 1;
        // The range covers bytes first..open and close..end of file, leaving out the hex string
        // with its brackets.
        var range = new[] { first, open - first, close, pdf.Length - close };
        Encoding.Latin1.GetBytes($"[{range[0]:D10} {range[1]:D10} {range[2]:D10} {range[3]:D10}]").CopyTo(pdf, text.IndexOf(Range, StringComparison.Ordinal));
        // Both signed pieces joined are the content the CMS signs.
        var signed = pdf.AsSpan(range[0], range[1]).ToArray().Concat(pdf.AsSpan(range[2], range[3]).ToArray()).ToArray();
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=FENRINOR test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var cms = new SignedCms(new ContentInfo(signed), detached: true);
        var signer = new CmsSigner(certificate) { IncludeOption = X509IncludeOption.EndCertOnly };
        signer.SignedAttributes.Add(new Pkcs9SigningTime());   // as PDF signers do, so that the digest is a signed attribute
        cms.ComputeSignature(signer);
        // The hex goes in right after '<'; any zeros it does not cover stay as they were.
        Encoding.Latin1.GetBytes(Convert.ToHexString(cms.Encode())).CopyTo(pdf, open + 1);
        // Changes the "H" of Hello, inside the signed bytes, after the signature was made.
        if (tamper) pdf[text.IndexOf("(Hello)", StringComparison.Ordinal) + 1] = (byte)'J';
        var path = TestPdf.NewPath();
        // Appended text lies past the range's end, so the range no longer reaches the end of the
        // file.
        File.WriteAllBytes(path, [.. pdf, .. Encoding.Latin1.GetBytes(appended)]);
        return path;
    }

    static async Task<PdfSignatureInfo> Only(string path)
    {
        await using var session = await OpenTests.Open(path);
        return Assert.Single(await session.GetSignaturesAsync());
    }

    [Fact]
    public async Task ASignatureIsListedAndCheckedAgainstTheSignedBytes()
    {
        var good = await Only(Signed());
        Assert.Equal(("Approved", "D:20261210120000+00'00'", "adbe.pkcs7.detached"), (good.Reason, good.Time, good.SubFilter));
        // A valid signature by a self-signed certificate is Untrusted, with the certificate's
        // subject as Detail.
        Assert.Equal((SignatureStatus.Untrusted, "CN=FENRINOR test"), (good.Status, good.Detail));
        Assert.Equal(SignatureStatus.Invalid, (await Only(Signed(tamper: true))).Status);
        Assert.Equal(SignatureStatus.Unknown, (await Only(Signed(first: 1))).Status);
        Assert.Equal(SignatureStatus.Unknown, (await Only(Signed(appended: "% edited after signing\n%%EOF\n"))).Status);
    }
}
