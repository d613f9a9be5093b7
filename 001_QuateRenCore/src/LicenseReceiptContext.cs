namespace QuateRen.Core;

/// <summary>
/// The signing key, store identifiers and device a license receipt is checked against.
/// </summary>
public sealed record LicenseReceiptContext(string KeyId, string PublicKeySpki, long StoreId, long ProductId, long VariantId, string DeviceId, string PreviousKeyId = "", string PreviousPublicKeySpki = "")
{
    public bool IsConfigured
    {
        get
        {
            int keyIdLength = KeyId.Length;
            // The key id must be 1..64 characters. The device id length is checked here but not
            // its characters, unlike CreateRequest. The previous key fields are not checked.
            return keyIdLength > 0 && keyIdLength <= 64 && PublicKeySpki.Length > 0 && StoreId > 0L && ProductId > 0L && VariantId > 0L && DeviceId.Length == 64;
        }
    }
}
