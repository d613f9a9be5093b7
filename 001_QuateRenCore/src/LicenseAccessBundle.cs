using System.Linq;
using System.Text.Json;

namespace QuateRen.Core;

/// <summary>
/// License access requests for this device.
/// </summary>
public static class LicenseAccessBundle
{
    public const int MaximumBundleCharacters = 16384;

    /// <summary>
    /// A JSON request naming the store, product, variant and device with a
    /// fresh nonce; "" when the context cannot identify a device.
    /// </summary>
    public static string CreateRequest(LicenseReceiptContext context)
    {
        // The device id must be exactly 64 ASCII hex characters and every id must be positive;
        // anything else yields "" instead of a partial request.
        if (context.DeviceId.Length != 64 || context.DeviceId.Any(c => !char.IsAsciiHexDigit(c)) || context.StoreId <= 0L || context.ProductId <= 0L || context.VariantId <= 0L)
            return "";

        using var stream = new System.IO.MemoryStream();
        // The writer is disposed before the stream is read, which flushes the buffered JSON into
        // the stream.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schema", 1);
            writer.WriteNumber("storeId", context.StoreId);
            writer.WriteNumber("productId", context.ProductId);
            writer.WriteNumber("variantId", context.VariantId);
            writer.WriteString("deviceId", context.DeviceId);
            // The "N" format gives 32 hex digits with no hyphens, and the value is new on every
            // call.
            writer.WriteString("nonce", System.Guid.NewGuid().ToString("N"));
            writer.WriteEndObject();
        }

        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }
}
