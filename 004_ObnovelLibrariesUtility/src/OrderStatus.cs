/*
 * Defines order status codes with explicit values; default(OrderStatus) is Closed, not Unknown,
 * because Unknown is -1.
 */
namespace Obnovel.Libraries.Utility
{
    public enum OrderStatus
    {					
        Unknown = -1,
		Closed = 0,
		New = 1,
		Pending = 2,
		Cancelled = 3
    }

    public enum PO_OrderStatus
    {
        Closed = 0,
        New = 1,
        Processing = 2,
        Cancelled = 3,
        Ready = 4,
        Supendend = 5
    }
}
