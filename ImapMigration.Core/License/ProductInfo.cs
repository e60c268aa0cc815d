namespace ImapMigration.Core.License;

/// <summary>
/// Product identifiers for licensing and support.
/// </summary>
public static class ProductInfo
{
    public const string Name = "IMAP to IMAP Email Migration Tool";
    public const string DisplayName = "IMAP Migration";
    public const string ShortName = "imm";
    public const string Version = "3.2";
    public const int MajorVersion = 3;

    /// <summary>
    /// Version string used on activation (X.Y format).
    /// </summary>
    public const string ActivationVersion = "3.2";
}

/// <summary>
/// Shop links for this product.
/// </summary>
public static class ProductLinks
{
    /// <summary>
    /// Shop product id of this product.
    /// </summary>
    public const int ProductId = 104;

    /// <summary>
    /// Upgrade (buy) page; "id" is the product id.
    /// </summary>
    public const string BuyUrl = "https://galtetra.com/order/?id=104";
}
