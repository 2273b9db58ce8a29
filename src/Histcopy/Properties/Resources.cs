// 代替: 製品の暗号化された公開鍵はこのソースに含まれない。鍵を持たないため、すべてのライセンスが拒否される。
namespace Histcopy.Properties;

internal static class Resources {
    /// <summary>
    /// A static readonly array can still have its elements changed, so callers must not write to
    /// it.
    /// </summary>
    public static readonly byte[] PublicKey = [];
}
