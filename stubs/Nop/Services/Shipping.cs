// Stand-in for nopCommerce (the host): the shipment and warehouse services of Nop.Services.Shipping.

namespace Nop.Services.Shipping
{
    #region Shipments

    public interface IShipmentService
    {
        /// <summary>Gets a shipment by id; null for 0 or a missing shipment.</summary>
        Task<Shipment> GetShipmentByIdAsync(int shipmentId);

        /// <summary>Gets the shipments of an order.</summary>
        Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId);

        Task InsertShipmentAsync(Shipment shipment);

        Task InsertShipmentItemAsync(ShipmentItem shipmentItem);

        /// <summary>Deletes a shipment and its items.</summary>
        Task DeleteShipmentAsync(Shipment shipment);
    }

    public class ShipmentService : IShipmentService
    {
        protected readonly IRepository<Shipment> _shipmentRepository;
        protected readonly IRepository<ShipmentItem> _shipmentItemRepository;

        public ShipmentService(IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository)
        {
            _shipmentRepository = shipmentRepository;
            _shipmentItemRepository = shipmentItemRepository;
        }

        public virtual Task<Shipment> GetShipmentByIdAsync(int shipmentId) => _shipmentRepository.GetByIdAsync(shipmentId);

        /// <summary>
        /// nopCommerce's version also takes optional filters, such as shipped or delivered state
        /// and vendor; this stub always returns every shipment of the order.
        /// </summary>
        public virtual async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId)
        {
            if (orderId == 0)
                return new List<Shipment>();

            return await _shipmentRepository.Table.Where(shipment => shipment.OrderId == orderId).OrderBy(shipment => shipment.Id).ToListAsync();
        }

        public virtual async Task InsertShipmentAsync(Shipment shipment)
        {
            ArgumentNullException.ThrowIfNull(shipment);

            if (shipment.CreatedOnUtc == default)
                shipment.CreatedOnUtc = DateTime.UtcNow;

            await _shipmentRepository.InsertAsync(shipment);
        }

        public virtual Task InsertShipmentItemAsync(ShipmentItem shipmentItem) => _shipmentItemRepository.InsertAsync(shipmentItem);

        public virtual async Task DeleteShipmentAsync(Shipment shipment)
        {
            ArgumentNullException.ThrowIfNull(shipment);

            await _shipmentItemRepository.DeleteAsync(item => item.ShipmentId == shipment.Id);
            await _shipmentRepository.DeleteAsync(shipment);
        }
    }

    #endregion

    #region Warehouses

    public interface IWarehouseService
    {
        /// <summary>Gets a warehouse by id; null for 0 or a missing warehouse.</summary>
        Task<Warehouse> GetWarehouseByIdAsync(int warehouseId);

        /// <summary>Gets all warehouses, by name.</summary>
        Task<IList<Warehouse>> GetAllWarehousesAsync();

        Task InsertWarehouseAsync(Warehouse warehouse);

        Task UpdateWarehouseAsync(Warehouse warehouse);

        Task DeleteWarehouseAsync(Warehouse warehouse);
    }

    public class WarehouseService : IWarehouseService
    {
        protected readonly IRepository<Warehouse> _warehouseRepository;

        public WarehouseService(IRepository<Warehouse> warehouseRepository)
        {
            _warehouseRepository = warehouseRepository;
        }

        public virtual Task<Warehouse> GetWarehouseByIdAsync(int warehouseId) => _warehouseRepository.GetByIdAsync(warehouseId);

        /// <summary>
        /// nopCommerce's version can also filter warehouses by name; this stub always returns them
        /// all.
        /// </summary>
        public virtual async Task<IList<Warehouse>> GetAllWarehousesAsync() =>
            await _warehouseRepository.Table.OrderBy(warehouse => warehouse.Name).ThenBy(warehouse => warehouse.Id).ToListAsync();

        public virtual Task InsertWarehouseAsync(Warehouse warehouse) => _warehouseRepository.InsertAsync(warehouse);

        public virtual Task UpdateWarehouseAsync(Warehouse warehouse) => _warehouseRepository.UpdateAsync(warehouse);

        public virtual Task DeleteWarehouseAsync(Warehouse warehouse) => _warehouseRepository.DeleteAsync(warehouse);
    }

    #endregion
}
