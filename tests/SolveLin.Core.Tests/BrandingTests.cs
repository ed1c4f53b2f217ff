/*
 * Tests the accent colour helpers and how branding settings persist in a folder. The first test
 * checks the colour parsing, hex formatting and luminance that decide between black and white text
 * on the accent. The second saves to the base class's Root folder and reloads through a second
 * instance, then deletes the logo, restores a snapshot and resets.
 */
using Xunit;

namespace SolveLin.Core.Tests;

public class BrandingTests : TempRoot
{
    [Fact]
    public void Text_on_the_accent_turns_black_only_on_light_accents()
    {
        Assert.Equal(1.0, Branding.Luminance("#FFFFFF"), 6);
        Assert.Equal(0.0, Branding.Luminance("#000000"), 6);
        // A string that does not parse as a colour falls back to a fixed RGB triple instead of
        // throwing.
        Assert.Equal(((byte)0xEE, (byte)0x5A, (byte)0x0E), Branding.Rgb("pas une couleur"));
        Assert.Equal("#2F80ED", Branding.Hex(0x2F, 0x80, 0xED));
        Assert.Equal((0x2F, 0x80, 0xED), ((int)Branding.Rgb("#2f80ed").r, (int)Branding.Rgb("#2f80ed").g, (int)Branding.Rgb("#2f80ed").b));

        var branding = new Branding();
        // A fresh instance uses its default accent, which keeps white text.
        Assert.False(branding.OnAccentIsBlack);
        branding.AccentHex = "#F5B700";
        Assert.True(branding.OnAccentIsBlack);
        branding.AccentHex = "#2F80ED";
        Assert.False(branding.OnAccentIsBlack);
    }

    [Fact]
    public void Offline_changes_stay_in_the_local_cache_and_a_snapshot_restores_them()
    {
        var logo = Billing.PaymentQr.Png("logo", 1);
        var branding = new Branding { Folder = Root, CompanyName = "Atelier Tuning SRL" };
        Assert.False(branding.IsCustomized);
        branding.AccentHex = "#E5383B";
        branding.Background = BackgroundMood.From("inconnu");
        Assert.Same(BackgroundMood.Noir, branding.Background);
        branding.Background = BackgroundMood.From("bordeaux");
        // Taken before the logo is saved, so restoring it later brings back the accent set above
        // but no logo hash.
        var snapshot = branding.Take();
        branding.SaveLocalOnly(logo, false);
        Assert.Equal(Sync.SyncCoding.Sha256(logo), branding.LogoSha);

        var reloaded = new Branding { Folder = Root };
        reloaded.LoadLocal();
        Assert.Equal(("#E5383B", "bordeaux", branding.LogoSha), (reloaded.AccentHex, reloaded.Background.Id, reloaded.LogoSha));
        Assert.Equal(logo, reloaded.Logo);

        // Passing null with the second flag set removes logo.png from the folder.
        branding.SaveLocalOnly(null, true);
        Assert.False(File.Exists(Path.Combine(Root, "logo.png")));
        branding.Restore(snapshot);
        Assert.Equal((null, "#E5383B"), (branding.LogoSha, branding.Accent));
        branding.Reset();
        // Reset drops the custom accent, so Accent reports the default again, yet the company name
        // survives, as the last assertion shows.
        Assert.Equal((Branding.DefaultAccentHex, false), (branding.Accent, branding.IsCustomized));
        branding.SaveLocalOnly(null, true);
        reloaded.LoadLocal();
        Assert.Equal((null, "noir", "Atelier Tuning SRL"), (reloaded.AccentHex, reloaded.Background.Id, branding.CompanyName));
    }
}
