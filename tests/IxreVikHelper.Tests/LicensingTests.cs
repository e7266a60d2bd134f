/*
 * Checks the licence parts that need no server: token verification, the local entry store and the
 * install check. Payload builds a token body for the given machine with fixed product and mail and
 * a 30-day window from now, so only the key and the content decide what Verify does. Tests that
 * save entries remove them again, because ServerTests expects the store empty.
 */
using System.Text;
using FastBar.Licensing;
using PremiereCommandCenter.Helper.Licenses;

namespace IxreVikHelper.Tests;

public class LicensingTests
{
    private static LicenseTokenPayload Payload(string machine) => new("fastbar", "someone@example.com", 7, "…CDEFG",
        machine, "2026-12-01", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(30), "");

    [Fact]
    public void Verify_refuses_a_token_signed_with_another_key_and_a_changed_payload()
    {
        // A freshly made key, so the token is well formed but its signature can't match the key
        // Verify checks against.
        using var otherKey = FastBar.Licensing.ECDsa.Create();
        var token = LicenseToken.Sign(Payload(MachineId.Current), otherKey);
        Assert.Null(LicenseToken.Verify(token));

        // The same signature over a payload that says something else.
        var signature = token.Substring(token.IndexOf('.'));
        var changed = LicenseToken.ToBase64Url(Encoding.UTF8.GetBytes(
            Encoding.UTF8.GetString(LicenseToken.FromBase64Url(token.Substring(0, token.IndexOf('.')))).Replace("someone", "anyone")));
        Assert.Null(LicenseToken.Verify(changed + signature));
    }

    [Fact]
    public void Save_keeps_one_entry_per_product_whatever_its_case_and_Remove_drops_it()
    {
        // The second save under the same product in another case replaces the first, leaving one
        // FastBar entry holding KEY2 beside the other product's entry.
        LicenseStore.Save(new LicenseEntry("FastBar", "KEY1", "t1"));
        LicenseStore.Save(new LicenseEntry("fastbar", "KEY2", "t2"));
        LicenseStore.Save(new LicenseEntry("other", "KEY3", "t3"));
        var fastbar = Assert.Single(LicenseStore.Entries(), e => e.Product.Equals("fastbar", StringComparison.OrdinalIgnoreCase));
        Assert.Equal("KEY2", fastbar.Key);

        // Removal matches the product whatever its case.
        LicenseStore.Remove("FASTBAR");
        LicenseStore.Remove("other");
        Assert.Empty(LicenseStore.Entries());
    }

    [Fact]
    public void RequireForInstall_throws_its_licence_sentence_when_nothing_is_licensed()
    {
        // A stored entry whose token doesn't verify licenses nothing.
        LicenseStore.Save(new LicenseEntry("fastbar", "KEY", "not-a-token"));
        try
        {
            var e = Assert.Throws<LicenseException>(() => Licensing.RequireForInstall("fastbar", true, "FastBar"));
            Assert.Equal("FastBar needs a license. Activate it in IxreVik Hub › Licenses first.", e.Message);
        }
        finally { LicenseStore.Remove("fastbar"); }
    }
}
