namespace Syrifen.Agent.Update;

/// <summary>
/// The keys this build trusts, compiled in. The private half of the release key is held by
/// the release process only; nothing read at run time adds to this set.
/// </summary>
public sealed class TrustAnchors
{
    public static TrustAnchors Current { get; } = new();

    private TrustAnchors() { }

    /// <summary>Release keys by key id: ECDSA P-256 SubjectPublicKeyInfo, base64.</summary>
    public IReadOnlyDictionary<string, string> Release { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["syrifen-release-1"] =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiyRrrJB098RnvNeULRox2jCRFCXhX913Bg40UWngeAroSyngi4U+w4clokW3O0WbyBkWZUMGUjfO43UaYx6ZAg==",
    }.AsReadOnly();
}
