/// <summary>
/// Đại diện cho một món hàng trong giỏ hàng.
/// Chứa các tham chiếu đến ShopEntry gốc để hiển thị chi tiết.
/// </summary>
public class CartItem
{
    public int tabIndex;
    public int itemIndex;
    public int quantity;
    /// <summary>
    /// Holds the offer itself, so details display without indexing tabs again.
    /// </summary>
    public ShopEntry entry;
}
