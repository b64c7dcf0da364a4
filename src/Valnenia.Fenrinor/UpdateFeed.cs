/*
 * Checks an update manifest against a built-in P-256 public key, and vets a download URL before
 * use. Verify builds a new ECDsa key from the PEM on each call and checks the raw manifest bytes
 * with SHA-256. IsDownloadUrl is a separate gate for the Url a manifest carries.
 */
namespace Valnenia.Fenrinor
{
    /// <summary>A release described by the signed update manifest.</summary>
    sealed record UpdateManifest(string Version, string Url, string Sha256, long Size);

    /// <summary>Where official builds live and the key that signs the manifest.</summary>
    static class UpdateFeed
    {
        public const string Host = "fenrinor.example";

        public const string ManifestUrl = "https://fenrinor.example/updates/latest.json";

        public const string SignatureUrl = "https://fenrinor.example/updates/latest.json.sig";

        /// <summary>SPKI public key, P-256.</summary>
        public const string PublicKeyPem = """
            -----BEGIN PUBLIC KEY-----
            MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAELBdVRiczhsplfSEav2aEPoHunXXN
            AvgKPp9EZW4aUHJ9HANHdP02uoOEPr4VDJweGeix/YiyG7c5mqZGFVk3ng==
            -----END PUBLIC KEY-----
            """;

        /// <summary>
        /// The signature must be raw r followed by s in IEEE P1363 form, which is 64 bytes for
        /// P-256. A DER-encoded signature does not verify here.
        /// </summary>
        public static bool Verify(ReadOnlySpan<byte> manifest, ReadOnlySpan<byte> signature)
        {
            using var key = System.Security.Cryptography.ECDsa.Create();
            key.ImportFromPem(PublicKeyPem);
            return key.VerifyData(manifest, signature, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }

        /// <summary>
        /// Accepts only absolute https URLs whose IdnHost equals Host, ignoring case, and whose
        /// path starts with "/download/" (case-sensitive) and ends in ".exe" (any case). For
        /// example, "/download/a.EXE" passes and "/Download/a.exe" fails. On false, uri stays null.
        /// </summary>
        public static bool IsDownloadUrl(string url, out Uri uri)
        {
            uri = null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)) return false;
            if (!string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
            if (!parsed.IdnHost.Equals(Host, StringComparison.OrdinalIgnoreCase)) return false;
            if (!parsed.AbsolutePath.StartsWith("/download/", StringComparison.Ordinal)) return false;
            if (!parsed.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
            uri = parsed;
            return true;
        }
    }
}
