namespace QuateRen.Core;

/// <summary>
/// How the key's grade was earned.
/// </summary>
public enum LicenseGrantKind
{
    /// <summary>
    /// None is 0 and is the default for an unset grant.
    /// </summary>
    None,
    Paid,
    Owner,
    Beta
}

/// <summary>
/// The license states a key can be in.
/// </summary>
public enum LicenseStatus
{
    /// <summary>
    /// Unlicensed is 0 and is the default status.
    /// </summary>
    Unlicensed,
    Active,
    Provisional,
    Grace,
    Expired,
    Invalid
}
