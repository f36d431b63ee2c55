// Stand-in for nopCommerce (the host): the order, gift card and custom number services and the order custom values
// of Nop.Services.Orders.
using System.Globalization;
using System.Xml.Linq;

namespace Nop.Services.Orders
{
    #region Orders

    public interface IOrderService
    {
        /// <summary>Gets an order by id; null for 0 or a missing order.</summary>
        Task<Order> GetOrderByIdAsync(int orderId);

        /// <summary>Gets the order with the custom order number; null when there is none.</summary>
        Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber);

        Task InsertOrderAsync(Order order);

        Task UpdateOrderAsync(Order order);

        /// <summary>Marks an order deleted.</summary>
        Task DeleteOrderAsync(Order order);

        /// <summary>Gets the items of an order.</summary>
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);

        Task InsertOrderItemAsync(OrderItem orderItem);

        /// <summary>Gets the notes of an order, oldest first.</summary>
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);

        Task InsertOrderNoteAsync(OrderNote orderNote);
    }

    public class OrderService : IOrderService
    {
        protected readonly IRepository<Order> _orderRepository;
        protected readonly IRepository<OrderItem> _orderItemRepository;
        protected readonly IRepository<OrderNote> _orderNoteRepository;

        public OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository,
            IRepository<OrderNote> orderNoteRepository)
        {
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
            _orderNoteRepository = orderNoteRepository;
        }

        public virtual Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

        public virtual async Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber)
        {
            if (string.IsNullOrEmpty(customOrderNumber))
                return null;

            return await _orderRepository.Table
                .Where(order => order.CustomOrderNumber == customOrderNumber)
                .OrderBy(order => order.Id)
                .FirstOrDefaultAsync();
        }

        public virtual Task InsertOrderAsync(Order order) => _orderRepository.InsertAsync(order);

        public virtual Task UpdateOrderAsync(Order order) => _orderRepository.UpdateAsync(order);

        public virtual async Task DeleteOrderAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);

            order.Deleted = true;
            await _orderRepository.UpdateAsync(order);
        }

        public virtual async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId)
        {
            if (orderId == 0)
                return new List<OrderItem>();

            return await _orderItemRepository.Table.Where(item => item.OrderId == orderId).OrderBy(item => item.Id).ToListAsync();
        }

        public virtual Task InsertOrderItemAsync(OrderItem orderItem) => _orderItemRepository.InsertAsync(orderItem);

        /// <summary>
        /// nopCommerce's lookup can also filter by whether a note is shown to the customer; this
        /// stub always returns every note of the order.
        /// </summary>
        public virtual async Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId) =>
            await _orderNoteRepository.Table
                .Where(note => note.OrderId == orderId)
                .OrderBy(note => note.CreatedOnUtc)
                .ThenBy(note => note.Id)
                .ToListAsync();

        public virtual Task InsertOrderNoteAsync(OrderNote orderNote) => _orderNoteRepository.InsertAsync(orderNote);
    }

    #endregion

    #region Gift cards

    public interface IGiftCardService
    {
        /// <summary>Gets a gift card by id; null for 0 or a missing gift card.</summary>
        Task<GiftCard> GetGiftCardByIdAsync(int giftCardId);

        Task InsertGiftCardAsync(GiftCard giftCard);

        Task UpdateGiftCardAsync(GiftCard giftCard);

        Task DeleteGiftCardAsync(GiftCard giftCard);
    }

    public class GiftCardService : IGiftCardService
    {
        protected readonly IRepository<GiftCard> _giftCardRepository;

        public GiftCardService(IRepository<GiftCard> giftCardRepository)
        {
            _giftCardRepository = giftCardRepository;
        }

        public virtual Task<GiftCard> GetGiftCardByIdAsync(int giftCardId) => _giftCardRepository.GetByIdAsync(giftCardId);

        public virtual Task InsertGiftCardAsync(GiftCard giftCard) => _giftCardRepository.InsertAsync(giftCard);

        public virtual Task UpdateGiftCardAsync(GiftCard giftCard) => _giftCardRepository.UpdateAsync(giftCard);

        public virtual Task DeleteGiftCardAsync(GiftCard giftCard) => _giftCardRepository.DeleteAsync(giftCard);
    }

    #endregion

    #region Custom order numbers

    public interface ICustomNumberFormatter
    {
        /// <summary>Gets the custom number of an order: its id, as text.</summary>
        string GenerateOrderCustomNumber(Order order);
    }

    public class CustomNumberFormatter : ICustomNumberFormatter
    {
        /// <summary>
        /// The order id is always returned as the number; nopCommerce builds it from the custom
        /// order number mask in the order settings, with tokens such as the id and date parts, and
        /// uses the bare id only when that mask is empty.
        /// </summary>
        public virtual string GenerateOrderCustomNumber(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);

            return order.Id.ToString(CultureInfo.InvariantCulture);
        }
    }

    #endregion

    #region Custom values

    /// <summary>Where a custom value of an order is displayed.</summary>
    public enum CustomValueDisplayLocation
    {
        All = 0
    }

    /// <summary>A named value stored with an order.</summary>
    public class CustomValue
    {
        public CustomValue(string name, string value, CustomValueDisplayLocation displayLocation, bool displayToCustomer,
            DateTime? createdOnUtc)
        {
            Name = name;
            Value = value;
            DisplayLocation = displayLocation;
            DisplayToCustomer = displayToCustomer;
            CreatedOnUtc = createdOnUtc;
        }

        public string Name { get; }

        public string Value { get; }

        public CustomValueDisplayLocation DisplayLocation { get; }

        public bool DisplayToCustomer { get; }

        public DateTime? CreatedOnUtc { get; }
    }

    /// <summary>The custom values of an order, stored as XML in Order.CustomValuesXml.</summary>
    public class CustomValues : List<CustomValue>
    {
        /// <summary>
        /// Serializes the values as XML: &lt;CustomValues&gt;&lt;CustomValue&gt;&lt;Name/&gt;&lt;Value/&gt;...&lt;/CustomValue&gt;&lt;/CustomValues&gt;;
        /// an empty string when there are none.
        /// </summary>
        public string SerializeToXml()
        {
            if (Count == 0)
                return string.Empty;

            var root = new XElement("CustomValues", this.Select(item =>
            {
                var element = new XElement("CustomValue",
                    new XElement("Name", item.Name ?? string.Empty),
                    new XElement("Value", item.Value ?? string.Empty),
                    new XElement("DisplayLocation", item.DisplayLocation.ToString()),
                    new XElement("DisplayToCustomer", item.DisplayToCustomer));
                if (item.CreatedOnUtc.HasValue)
                    element.Add(new XElement("CreatedOnUtc", item.CreatedOnUtc.Value.ToString("O", CultureInfo.InvariantCulture)));

                return element;
            }));

            return root.ToString(SaveOptions.DisableFormatting);
        }
    }

    #endregion
}
