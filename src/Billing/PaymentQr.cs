namespace SolveLin.Core.Billing;

using QRCoder;
using SolveLin.Core.Models;

/// <summary>The EPC SEPA transfer QR code: it lets a customer pay by
/// scanning with their banking app instead of typing the IBAN and the
/// reference.</summary>
public static class PaymentQr
{
    /// <summary>The EPC payload, or null when the document cannot be paid by
    /// SEPA transfer: not an issued invoice, no IBAN, nothing left to pay.
    /// </summary>
    public static string? Payload(BillingDocument d)
    {
        if (d.Kind != "invoice" || d.IsDraft || d.DueCents <= 0 ||
            d.Seller is not { } seller) return null;
        var iban = new string(seller.Iban.Where(char.IsLetterOrDigit).ToArray())
            .ToUpperInvariant();
        // Too short to be an IBAN after stripping, so no code is produced.
        if (iban.Length < 15) return null;
        // The beneficiary name is cut to 70 characters, the EPC limit for that field.
        var name = seller.DisplayName.Length > 70
            ? seller.DisplayName[..70] : seller.DisplayName;
        // EPC wants a dot as the decimal separator, invariantly.
        var amount = "EUR" + (d.DueCents / 100m)
            .ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        var remittance = d.StructuredReference ?? "Facture " + d.Number;
        // The fields follow the EPC order; the two blank lines are the purpose and structured
        // reference fields, the reference going in as free text.
        return string.Join("\n", new[]
        {
            "BCD", "002", "1", "SCT", seller.Bic.Replace(" ", "").ToUpperInvariant(),
            name, iban, amount, "", "", remittance,
        });
    }

    /// <summary>An SVG QR code of the payment.</summary>
    public static string? Svg(BillingDocument d)
    {
        var payload = Payload(d);
        if (payload is null) return null;
        using var generator = new QRCodeGenerator();
        // Level M is used for both the SVG and the PNG.
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M, forceUtf8: true);
        return new SvgQRCode(data).GetGraphic(4);
    }

    /// <summary>A PNG QR code of the given text.</summary>
    public static byte[] Png(string text, int pixelsPerModule = 8)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M, forceUtf8: true);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }
}
