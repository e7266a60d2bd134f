/*
 * Declares the licence operations: reading the current licences synchronously, and activating a
 * key, deactivating a product and refreshing, optionally forced, asynchronously.
 */
namespace PremiereCommandCenter.Helper.Licenses;

/// <summary>Where license status comes from (see <see cref="Licensing.Provider"/>).</summary>
public interface ILicenseProvider
{
    IReadOnlyList<StoredLicense> Current();
    Task<StoredLicense> ActivateAsync(string key, CancellationToken cancel = default);
    Task DeactivateAsync(string product, CancellationToken cancel = default);
    Task RefreshAsync(bool force = false, CancellationToken cancel = default);
}
