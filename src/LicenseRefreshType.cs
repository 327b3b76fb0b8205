namespace Minobex.SFTPDestination
{
    /// <summary>
    /// Whether License.GetLicense asks the licence server for a newer licence: never, only when the
    /// AutoLicenseRefresh setting allows it, or always.
    /// </summary>
    public enum LicenseRefreshType
    {
        None,
        Auto,
        Force
    }
}
