/*
 * Reverses a Wix migration for one store by walking the stored migration map rows of one run, or
 * of all runs, and deleting, restoring or just unlinking the nopCommerce entities they point to.
 * UndoAsync is the only public entry point. It prepares the Undo step, cancels resumable imports
 * and removes redirects, then passes each group of entity types to UndoTypesAsync in a fixed
 * order, with dependents such as shipments, orders and media ahead of the entities that own them.
 * UndoTypesAsync pages through map rows, calls the per-type undo method for each row, updates the
 * step counters and deletes the map rows it handled. A hard-delete option decides whether rows are
 * removed outright or only flagged as deleted through the nop services.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core.Caching;
using Nop.Core.Domain.Blogs;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Menus;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Data;
using Nop.Services.Blogs;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Discounts;
using Nop.Services.Media;
using Nop.Services.Menus;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Vendors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services
{
    public class MigrationUndoService
    {
        /// <summary>
        /// The outcome of undoing one map row. UndoTypesAsync counts Deleted as Succeeded, Restored
        /// as Updated and Unlinked as Skipped, and in every case it removes the map row.
        /// </summary>
        protected enum UndoAction
        {
            Deleted,
            Restored,
            Unlinked,
        }

        protected readonly IAddressService _addressService;
        protected readonly IBlogService _blogService;
        protected readonly ICategoryService _categoryService;
        protected readonly ICustomerService _customerService;
        protected readonly IDiscountService _discountService;
        protected readonly IGiftCardService _giftCardService;
        protected readonly IManufacturerService _manufacturerService;
        protected readonly IMenuService _menuService;
        protected readonly IOrderService _orderService;
        protected readonly IPictureService _pictureService;
        protected readonly IProductService _productService;
        protected readonly IRepository<Address> _addressRepository;
        protected readonly IRepository<Category> _categoryRepository;
        protected readonly IRepository<Customer> _customerRepository;
        protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
        protected readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
        protected readonly IRepository<Manufacturer> _manufacturerRepository;
        protected readonly IRepository<Menu> _menuRepository;
        protected readonly IRepository<NewsLetterSubscription> _newsLetterSubscriptionRepository;
        protected readonly IRepository<Order> _orderRepository;
        protected readonly IRepository<OrderItem> _orderItemRepository;
        protected readonly IRepository<Product> _productRepository;
        protected readonly IRepository<StoreMapping> _storeMappingRepository;
        protected readonly IRepository<UrlRecord> _urlRecordRepository;
        protected readonly IRepository<Vendor> _vendorRepository;
        protected readonly IShipmentService _shipmentService;
        protected readonly IWarehouseService _warehouseService;
        protected readonly IStaticCacheManager _staticCacheManager;
        protected readonly IVendorService _vendorService;
        protected readonly IVideoService _videoService;
        protected readonly MenuHelper _menuHelper;
        protected readonly MigrationLogService _logService;
        protected readonly MigrationMapService _mapService;
        protected readonly MigrationRedirectService _redirectService;
        protected readonly MigrationRunService _runService;

        public MigrationUndoService(IAddressService addressService, IBlogService blogService, ICategoryService categoryService, ICustomerService customerService, IDiscountService discountService, IGiftCardService giftCardService, IManufacturerService manufacturerService, IMenuService menuService, IOrderService orderService, IPictureService pictureService, IProductService productService, IRepository<Address> addressRepository, IRepository<Category> categoryRepository, IRepository<Customer> customerRepository, IRepository<GenericAttribute> genericAttributeRepository, IRepository<LocalizedProperty> localizedPropertyRepository, IRepository<Manufacturer> manufacturerRepository, IRepository<Menu> menuRepository, IRepository<NewsLetterSubscription> newsLetterSubscriptionRepository, IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<Product> productRepository, IRepository<StoreMapping> storeMappingRepository, IRepository<UrlRecord> urlRecordRepository, IRepository<Vendor> vendorRepository, IShipmentService shipmentService, IWarehouseService warehouseService, IStaticCacheManager staticCacheManager, IVendorService vendorService, IVideoService videoService, MenuHelper menuHelper, MigrationLogService logService, MigrationMapService mapService, MigrationRedirectService redirectService, MigrationRunService runService)
        {
            _addressService = addressService;
            _blogService = blogService;
            _categoryService = categoryService;
            _customerService = customerService;
            _discountService = discountService;
            _giftCardService = giftCardService;
            _manufacturerService = manufacturerService;
            _menuService = menuService;
            _orderService = orderService;
            _pictureService = pictureService;
            _productService = productService;
            _addressRepository = addressRepository;
            _categoryRepository = categoryRepository;
            _customerRepository = customerRepository;
            _genericAttributeRepository = genericAttributeRepository;
            _localizedPropertyRepository = localizedPropertyRepository;
            _manufacturerRepository = manufacturerRepository;
            _menuRepository = menuRepository;
            _newsLetterSubscriptionRepository = newsLetterSubscriptionRepository;
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
            _productRepository = productRepository;
            _storeMappingRepository = storeMappingRepository;
            _urlRecordRepository = urlRecordRepository;
            _vendorRepository = vendorRepository;
            _shipmentService = shipmentService;
            _warehouseService = warehouseService;
            _staticCacheManager = staticCacheManager;
            _vendorService = vendorService;
            _videoService = videoService;
            _menuHelper = menuHelper;
            _logService = logService;
            _mapService = mapService;
            _redirectService = redirectService;
            _runService = runService;
        }

        /// <summary>
        /// Writes an Undo-step log entry for the current run. Without a map, the entity type and
        /// source key are null and the entity id is 0.
        /// </summary>
        protected Task LogAsync(MigrationContext context, MigrationLogLevel level, string? message, string? details = null,
            MigrationMap? map = null)
        {
            return _logService.LogAsync(context.Settings, context.Run.Id, MigrationStepType.Undo, level, message, details,
                map?.EntityType, map?.SourceKey, map?.NopEntityId ?? 0);
        }

        /// <summary>
        /// Saves the step, copies the stored cancel and pause requests onto the run and refreshes
        /// both heartbeats, then saves the run. It only records the requests; CheckRequestsAsync is
        /// what stops the work.
        /// </summary>
        protected async Task SaveProgressAsync(MigrationContext context)
        {
            await _runService.UpdateStepAsync(context.Step);

            (var cancel, var pause) = await _runService.GetRequestsAsync(context.Run.Id);

            context.Run.CancelRequested = cancel;
            context.Run.PauseRequested = pause;
            context.Run.HeartbeatUtc = DateTime.UtcNow;
            context.Run.CurrentStepTypeId = (int)MigrationStepType.Undo;
            context.LastHeartbeatUtc = DateTime.UtcNow;
            await _runService.UpdateRunAsync(context.Run);
        }

        /// <summary>
        /// Stops the undo by throwing: first on the context's cancellation token, then on a stored
        /// cancel request, then on a pause request, so cancel wins when both are set.
        /// </summary>
        protected async Task CheckRequestsAsync(MigrationContext context)
        {
            context.CancellationToken.ThrowIfCancellationRequested();

            (var cancel, var pause) = await _runService.GetRequestsAsync(context.Run.Id);
            if(cancel)
            {
                throw new MigrationCancelledException();
            }

            if(pause)
            {
                throw new MigrationPausedException();
            }
        }

        /// <summary>
        /// Undoes every map row of the given types for the run and store, in batches, with afterId
        /// as a cursor. A failing row is counted and logged but is not removed, so a later undo can
        /// retry it; the loop ends on the first empty batch.
        /// </summary>
        protected async Task UndoTypesAsync(MigrationContext context, int undoRunId, WixEntityType[] entityTypes, Func<MigrationMap, Task<UndoAction>> undo)
        {
            var step = context.Step;
            var afterId = 0;

            while(true)
            {
                // This call sits outside the per-row try, so the cancel and pause exceptions from
                // CheckRequestsAsync leave the whole undo instead of being counted as row
                // failures.
                await CheckRequestsAsync(context);

                var maps = await _mapService.GetForUndoAsync(undoRunId, context.StoreId, entityTypes, afterId, WixMigrationDefaults.LoadBatchDefault);
                if(!maps.Any())
                {
                    break;
                }

                // Ids of rows that were handled without an exception, Unlinked ones included; only
                // these map rows are deleted after the batch.
                var undone = new List<int>();
                foreach(var map in maps)
                {
                    context.CancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        switch(await undo(map))
                        {
                            case UndoAction.Deleted: step.Succeeded++; break;
                            case UndoAction.Restored: step.Updated++; break;
                            default: step.Skipped++; break;
                        }

                        undone.Add(map.Id);
                    }
                    catch(OperationCanceledException) when(context.CancellationToken.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch(Exception ex)
                    {
                        step.Failed++;
                        await LogAsync(context, MigrationLogLevel.Error, $"{map.NopEntityName} {map.NopEntityId} ({map.EntityType} {map.SourceKey}) undo failed: {ex.Message}", ex.ToString(), map);
                    }

                    // Processed grows for every row, whether it failed or not, so after the batch
                    // Processed equals Succeeded + Updated + Skipped + Failed for these rows.
                    step.Processed++;

                    // Long batches save progress between rows once the heartbeat interval has
                    // passed since the last save, so the run does not look stalled.
                    if(DateTime.UtcNow - context.LastHeartbeatUtc > WixMigrationDefaults.HeartbeatInterval)
                    {
                        await SaveProgressAsync(context);
                    }
                }

                await _mapService.DeleteAsync(undone.ToArray());

                // The map rows that stay behind are the ones that failed here, so the
                // cursor has to move past the rows that have just been acted upon.
                afterId = maps[^1].Id;

                // Progress is saved after every batch, whatever the heartbeat, with a message that
                // names the types being undone.
                step.Message = $"Undoing {string.Join(", ", entityTypes)}";
                await SaveProgressAsync(context);
            }
        }

        /// <summary>
        /// Removes the URL records of an entity every time. Its localized properties and store
        /// mappings are removed only on a hard delete, so a soft-deleted entity keeps them.
        /// </summary>
        protected async Task DeleteTracesAsync(string entityName, int entityId, bool hardDelete)
        {
            await _urlRecordRepository.DeleteAsync(urlRecord => urlRecord.EntityName == entityName && urlRecord.EntityId == entityId);

            if(hardDelete)
            {
                await _localizedPropertyRepository.DeleteAsync(localizedProperty => localizedProperty.LocaleKeyGroup == entityName && localizedProperty.EntityId == entityId);
                await _storeMappingRepository.DeleteAsync(storeMapping => storeMapping.EntityName == entityName && storeMapping.EntityId == entityId);
            }
        }

        /// <summary>
        /// Returns the type whose map decides who owns a media row. Keys that start with the
        /// product-color reference prefix and rows with no parent (ParentNopEntityId 0) have no
        /// owner and give null; any other row is owned by a Product.
        /// </summary>
        protected static WixEntityType? GetPictureOwnerType(MigrationMap map)
        {
            return map.SourceKey.StartsWith(WixKey.For(WixMigrationDefaults.TermReferenceProductColor, string.Empty), StringComparison.Ordinal) || map.ParentNopEntityId == 0 ? null : WixEntityType.Product;
        }

        /// <summary>
        /// Checks the Member, Contact and Guest maps in that order and returns true at the first
        /// one whose row for this customer id was created by the plugin.
        /// </summary>
        protected async Task<bool> IsCustomerCreatedByPluginAsync(int storeId, int customerId)
        {
            foreach(var entityType in new[] { WixEntityType.Member, WixEntityType.Contact, WixEntityType.Guest })
            {
                if(await IsCreatedByPluginAsync(storeId, entityType, customerId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Id 0 is never looked up and gives false. A missing map row also gives false, so entities
        /// with no map count as not created by the plugin.
        /// </summary>
        protected async Task<bool> IsCreatedByPluginAsync(int storeId, WixEntityType entityType, int nopEntityId)
        {
            if(nopEntityId == 0)
            {
                return false;
            }

            var map = await _mapService.GetByNopIdAsync(storeId, entityType, nopEntityId);
            return map?.CreatedByPlugin ?? false;
        }

        /// <summary>
        /// Shipments are removed only on a hard delete and only when the plugin created them. A
        /// soft undo just drops the map row, and the order step later soft-deletes the order.
        /// </summary>
        protected async Task<UndoAction> UndoShipmentAsync(MigrationMap map, bool hardDelete)
        {
            if(!hardDelete || !map.CreatedByPlugin)
            {
                return UndoAction.Unlinked;
            }

            var shipment = await _shipmentService.GetShipmentByIdAsync(map.NopEntityId);
            if(shipment == null)
            {
                return UndoAction.Unlinked;
            }

            // The shipment's generic attributes are removed before the shipment itself, while its
            // id can still be read from the loaded entity.
            await _genericAttributeRepository.DeleteAsync(ga => ga.KeyGroup == "Shipment" && ga.EntityId == shipment.Id);
            await _shipmentService.DeleteShipmentAsync(shipment);
            return UndoAction.Deleted;
        }

        /// <summary>
        /// Orders created by the plugin are always soft-deleted, unless they are already marked
        /// deleted. A hard delete also removes the order's and its shipments' generic attributes,
        /// the order row and its addresses.
        /// </summary>
        protected async Task<UndoAction> UndoOrderAsync(MigrationMap map, bool hardDelete)
        {
            if(!map.CreatedByPlugin)
            {
                return UndoAction.Unlinked;
            }

            var order = await _orderService.GetOrderByIdAsync(map.NopEntityId);
            if(order == null)
            {
                return UndoAction.Unlinked;
            }

            if(!order.Deleted)
            {
                await _orderService.DeleteOrderAsync(order);
            }

            if(hardDelete)
            {
                // Collects the billing, shipping and pickup address ids while the order is still
                // loaded, skipping 0 and duplicates. Billing 5, shipping 5 and no pickup give [5].
                var addressIds = new[] { order.BillingAddressId, order.ShippingAddressId ?? 0, order.PickupAddressId ?? 0 }.Where(id => id > 0).Distinct().ToArray();

                await _genericAttributeRepository.DeleteAsync(ga => ga.KeyGroup == "Order" && ga.EntityId == order.Id);

                // At this point shipments are read only for their ids, so that the generic
                // attributes stored under them can be deleted.
                var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);
                var shipmentIds = shipments.Select(shipment => shipment.Id).ToArray();
                if(shipmentIds.Any())
                {
                    await _genericAttributeRepository.DeleteAsync(ga => ga.KeyGroup == "Shipment" && shipmentIds.Contains(ga.EntityId));
                }

                await _orderRepository.DeleteAsync(entity => entity.Id == order.Id);

                if(addressIds.Any())
                {
                    // The addresses are deleted after the order row, so no order still points at
                    // them when they go.
                    await _addressRepository.DeleteAsync(address => addressIds.Contains(address.Id));
                }
            }

            return UndoAction.Deleted;
        }

        /// <summary>
        /// Deletes a gift card only if the plugin created it and it still exists; otherwise the row
        /// is just unlinked.
        /// </summary>
        protected async Task<UndoAction> UndoGiftCardAsync(MigrationMap map)
        {
            if(!map.CreatedByPlugin || await _giftCardService.GetGiftCardByIdAsync(map.NopEntityId) is not GiftCard giftCard)
            {
                return UndoAction.Unlinked;
            }

            await _giftCardService.DeleteGiftCardAsync(giftCard);
            return UndoAction.Deleted;
        }

        /// <summary>
        /// Coupons and discount rules both map to nop discounts and follow the same
        /// created-by-plugin check.
        /// </summary>
        protected async Task<UndoAction> UndoDiscountAsync(MigrationMap map)
        {
            if(!map.CreatedByPlugin || await _discountService.GetDiscountByIdAsync(map.NopEntityId) is not Discount discount)
            {
                return UndoAction.Unlinked;
            }

            await _discountService.DeleteDiscountAsync(discount);
            return UndoAction.Deleted;
        }

        /// <summary>
        /// Deletes an address the plugin created and detaches it from its parent customer first. On
        /// a soft undo, an address whose customer the plugin also created is left in place, so it
        /// stays with the soft-deleted customer.
        /// </summary>
        protected async Task<UndoAction> UndoAddressAsync(MigrationMap map, int storeId, bool hardDelete)
        {
            if(!map.CreatedByPlugin)
            {
                return UndoAction.Unlinked;
            }

            if(await IsCustomerCreatedByPluginAsync(storeId, map.ParentNopEntityId) && !hardDelete)
            {
                return UndoAction.Unlinked;
            }

            var address = await _addressService.GetAddressByIdAsync(map.NopEntityId);
            if(address == null)
            {
                return UndoAction.Unlinked;
            }

            // A ParentNopEntityId of 0 means no owning customer, so the address is deleted without
            // any detach.
            var customer = map.ParentNopEntityId > 0 ? await _customerService.GetCustomerByIdAsync(map.ParentNopEntityId) : null;
            if(customer != null)
            {
                await _customerService.RemoveCustomerAddressAsync(customer, address);
                await _customerService.UpdateCustomerAsync(customer);
            }

            await _addressService.DeleteAddressAsync(address);
            return UndoAction.Deleted;
        }

        /// <summary>
        /// Handles customers the plugin created. System accounts are never touched. The customer is
        /// soft-deleted, and a hard delete also removes the row and its Customer generic
        /// attributes, unless orders still reference it.
        /// </summary>
        protected async Task<UndoAction> UndoCustomerAsync(MigrationContext context, MigrationMap map, bool hardDelete)
        {
            if(!map.CreatedByPlugin || await _customerService.GetCustomerByIdAsync(map.NopEntityId) is not Customer customer || customer.IsSystemAccount)
            {
                return UndoAction.Unlinked;
            }

            var email = customer.Email;
            var storeId = map.StoreId;

            // The newsletter subscription goes only when the plugin marked it so – a
            // subscription the store had before stays.
            if(!string.IsNullOrEmpty(email) && CustomerMigrator.ReadNewsletterFlag(map))
            {
                await _newsLetterSubscriptionRepository.DeleteAsync(subscription => subscription.Email == email && subscription.StoreId == storeId);
            }

            // Orders are checked before the delete. Because the order step runs first, a hard
            // delete has already removed the plugin's orders, so only other orders or orders that
            // failed to undo can still be found here.
            var hasOrders = await _orderRepository.Table.AnyAsync(order => order.CustomerId == customer.Id);

            if(!customer.Deleted)
            {
                await _customerService.DeleteCustomerAsync(customer);
            }

            // With orders present a hard delete goes no further than the soft delete and a
            // warning. The row still reports Deleted.
            if(hardDelete && hasOrders)
            {
                await LogAsync(context, MigrationLogLevel.Warning, $"Customer {email} was deleted with orders that reference it.", null, map);
            }
            else if(hardDelete)
            {
                await _genericAttributeRepository.DeleteAsync(ga => ga.KeyGroup == "Customer" && ga.EntityId == customer.Id);
                await _customerRepository.DeleteAsync(entity => entity.Id == customer.Id);
            }

            return UndoAction.Deleted;
        }

        /// <summary>
        /// Deletes the mapped blog comment whenever it still exists. The map's CreatedByPlugin flag
        /// is not read here, and comments run before their blog posts.
        /// </summary>
        protected async Task<UndoAction> UndoCommentAsync(MigrationMap map)
        {
            if(await _blogService.GetBlogCommentByIdAsync(map.NopEntityId) is not BlogComment comment)
            {
                return UndoAction.Unlinked;
            }

            await _blogService.DeleteBlogCommentAsync(comment);

            return UndoAction.Deleted;
        }

        /// <summary>
        /// Deletes a blog post the plugin created through the blog service, then removes its
        /// traces. Localized properties and store mappings go only on a hard delete.
        /// </summary>
        protected async Task<UndoAction> UndoBlogPostAsync(MigrationMap map, bool hardDelete)
        {
            if(!map.CreatedByPlugin || await _blogService.GetBlogPostByIdAsync(map.NopEntityId) is not BlogPost post)
            {
                return UndoAction.Unlinked;
            }

            await _blogService.DeleteBlogPostAsync(post);

            await DeleteTracesAsync(nameof(BlogPost), post.Id, hardDelete);

            return UndoAction.Deleted;
        }

        /// <summary>
        /// Menu rows are first offered to MenuHelper.RestoreAsync, told whether a single run is
        /// being undone; a restore reports Restored. Otherwise mapped menu items are deleted
        /// whether or not the plugin created them, and whole menus only when it did.
        /// </summary>
        protected async Task<UndoAction> UndoMenuAsync(MigrationMap map, bool singleRun, bool hardDelete)
        {
            if(await _menuHelper.RestoreAsync(map, singleRun))
            {
                return UndoAction.Restored;
            }

            if(map.NopEntityName == nameof(MenuItem))
            {
                var menuItem = await _menuService.GetMenuItemByIdAsync(map.NopEntityId);
                if(menuItem == null)
                {
                    return UndoAction.Unlinked;
                }

                await _menuService.DeleteMenuItemAsync(menuItem);

                return UndoAction.Deleted;
            }

            if(!map.CreatedByPlugin || map.NopEntityName != nameof(Menu) || await _menuService.GetMenuByIdAsync(map.NopEntityId) is not Menu menu)
            {
                return UndoAction.Unlinked;
            }

            // All items of the menu are loaded, but only top-level items (ParentId 0) are deleted
            // directly; items with a parent are skipped in this loop.
            var items = await _menuService.GetAllMenuItemsAsync(menu.Id, 0, 0, 0, false, true, 0, int.MaxValue);
            foreach(var item in items)
            {
                if(item.ParentId != 0)
                {
                    continue;
                }

                await _menuService.DeleteMenuItemAsync(item);
            }

            if(!menu.Deleted)
            {
                await _menuService.DeleteMenuAsync(menu);
            }

            // A hard delete removes the menu's URL records, localized properties and store
            // mappings, and then the menu row itself.
            if(hardDelete)
            {
                await DeleteTracesAsync(nameof(Menu), menu.Id, true);
                await _menuRepository.DeleteAsync(entity => entity.Id == menu.Id);
            }

            return UndoAction.Deleted;
        }

        /// <summary>
        /// Deletes plugin-created pictures and videos. On a soft undo, media whose owning product
        /// the plugin created is kept, so it stays attached to the soft-deleted product. Media with
        /// no owner, and any media on a hard delete, is removed.
        /// </summary>
        protected async Task<UndoAction> UndoMediaAsync(MigrationMap map, int storeId, bool hardDelete)
        {
            if(!map.CreatedByPlugin)
            {
                return UndoAction.Unlinked;
            }

            if(!hardDelete && GetPictureOwnerType(map) is WixEntityType ownerType && await IsCreatedByPluginAsync(storeId, ownerType, map.ParentNopEntityId))
            {
                return UndoAction.Unlinked;
            }

            // NopEntityName tells a video row from a picture row; any other name is treated as a
            // picture.
            if(map.NopEntityName == nameof(Video))
            {
                if(await _videoService.GetVideoByIdAsync(map.NopEntityId) is not Video video)
                {
                    return UndoAction.Unlinked;
                }

                await _videoService.DeleteVideoAsync(video);

                return UndoAction.Deleted;
            }

            if(await _pictureService.GetPictureByIdAsync(map.NopEntityId) is not Picture picture)
            {
                return UndoAction.Unlinked;
            }

            await _pictureService.DeletePictureAsync(picture);

            return UndoAction.Deleted;
        }

        /// <summary>
        /// Only map rows that point at a Product entity are undone here. Rows of this type with
        /// another NopEntityName are unlinked.
        /// </summary>
        protected async Task<UndoAction> UndoProductAsync(MigrationContext context, MigrationMap map, bool hardDelete)
        {
            if(!map.CreatedByPlugin || map.NopEntityName != nameof(Product) || await _productService.GetProductByIdAsync(map.NopEntityId) is not Product product)
            {
                return UndoAction.Unlinked;
            }

            if(!product.Deleted)
            {
                await _productService.DeleteProductAsync(product);
            }

            // Traces are removed before the hard-delete check, so a soft undo still loses the
            // product's URL records.
            await DeleteTracesAsync(nameof(Product), product.Id, hardDelete);

            if(!hardDelete)
            {
                return UndoAction.Deleted;
            }

            // Products named in any order item stay as soft-deleted rows even on a hard delete,
            // and a warning is logged; the row still counts as Deleted.
            if(await _orderItemRepository.Table.AnyAsync(item => item.ProductId == product.Id))
            {
                await LogAsync(context, MigrationLogLevel.Warning, $"Product {product.Name} runs in order history – it is kept as deleted.", map: map);
                return UndoAction.Deleted;
            }

            // Removed from nop outright, not recoverable from deleted.
            await _productRepository.DeleteAsync(entity => entity.Id == product.Id);

            return UndoAction.Deleted;
        }

        /// <summary>
        /// Soft-deletes a plugin-created category if it is not already deleted, clears its traces
        /// and, on a hard delete, removes the row. Categories run after products.
        /// </summary>
        protected async Task<UndoAction> UndoCategoryAsync(MigrationMap map, bool hardDelete)
        {
            if(!map.CreatedByPlugin || await _categoryService.GetCategoryByIdAsync(map.NopEntityId) is not Category category)
            {
                return UndoAction.Unlinked;
            }

            if(!category.Deleted)
            {
                await _categoryService.DeleteCategoryAsync(category);
            }

            await DeleteTracesAsync(nameof(Category), category.Id, hardDelete);

            if(hardDelete)
            {
                await _categoryRepository.DeleteAsync(entity => entity.Id == category.Id);
            }

            return UndoAction.Deleted;
        }

        /// <summary>
        /// A brand may have been mapped to a Vendor or to a Manufacturer; NopEntityName picks the
        /// branch, and any name other than Vendor is treated as a manufacturer. Both branches
        /// follow the same soft-delete, traces and optional hard-delete sequence.
        /// </summary>
        protected async Task<UndoAction> UndoBrandAsync(MigrationMap map, bool hardDelete)
        {
            if(!map.CreatedByPlugin)
            {
                return UndoAction.Unlinked;
            }

            if(map.NopEntityName == nameof(Vendor))
            {
                var vendor = await _vendorService.GetVendorByIdAsync(map.NopEntityId);
                if(vendor == null)
                {
                    return UndoAction.Unlinked;
                }
                
                if(!vendor.Deleted)
                {
                    await _vendorService.DeleteVendorAsync(vendor);
                }

                await DeleteTracesAsync(nameof(Vendor), vendor.Id, hardDelete);

                if(hardDelete)
                {
                    await _vendorRepository.DeleteAsync(entity => entity.Id == vendor.Id);
                }

                return UndoAction.Deleted;
            }

            var manufacturer = await _manufacturerService.GetManufacturerByIdAsync(map.NopEntityId);
            if(manufacturer == null)
            {
                return UndoAction.Unlinked;
            }

            if(!manufacturer.Deleted)
            {
                await _manufacturerService.DeleteManufacturerAsync(manufacturer);
            }

            await DeleteTracesAsync(nameof(Manufacturer), manufacturer.Id, hardDelete);

            if(hardDelete)
            {
                await _manufacturerRepository.DeleteAsync(entity => entity.Id == manufacturer.Id);
            }

            return UndoAction.Deleted;
        }

        /// <summary>
        /// Deletes a plugin-created warehouse and then its address. An AddressId of 0 means there
        /// is no address to delete.
        /// </summary>
        protected async Task<UndoAction> UndoWarehouseAsync(MigrationMap map)
        {
            if(!map.CreatedByPlugin || await _warehouseService.GetWarehouseByIdAsync(map.NopEntityId) is not Warehouse warehouse)
            {
                return UndoAction.Unlinked;
            }

            // The warehouse's address goes with it.
            var address = warehouse.AddressId > 0 ? await _addressService.GetAddressByIdAsync(warehouse.AddressId) : null;

            await _warehouseService.DeleteWarehouseAsync(warehouse);
            if(address != null)
            {
                await _addressService.DeleteAddressAsync(address);
            }

            return UndoAction.Deleted;
        }

        /// <summary>
        /// Runs the whole undo for context.Run. Returns true only when no map row failed. Cancel
        /// and pause requests end it early by throwing from the batch loop.
        /// </summary>
        public virtual async Task<bool> UndoAsync(MigrationContext context)
        {
            var run = context.Run;
            var storeId = run.StoreId;
            (var undoRunId, var hardDelete) = MigrationUndoOptions.Read(run.OptionsJson);

            var step = await _runService.GetOrCreateStepAsync(run.Id, MigrationStepType.Undo);
            context.Step = step;
            step.Status = MigrationStepStatus.Loading;
            // The ??= assignments keep the start time and expected count of a step that is being
            // resumed. Expected is only the TotalCount of the map search, and the search uses the
            // same 0-or-less rule for all runs.
            step.StartedOnUtc ??= DateTime.UtcNow;
            step.Expected ??= (await _mapService.SearchAsync(storeId, null, undoRunId <= 0 ? null : undoRunId, null, 0, 1)).TotalCount;
            step.LastError = null;
            await SaveProgressAsync(context);

            await LogAsync(context, MigrationLogLevel.Info, $"Running the undo of {(undoRunId <= 0 ? "all runs" : $"run #{undoRunId}")}{(hardDelete ? " with hard delete" : null)}, for {step.Expected} migrated items.");

            // Paused or interrupted imports of the runs being undone are cancelled, so they cannot resume.
            foreach(var undoneRun in await _runService.GetRunsByStatusAsync(MigrationRunStatus.Paused, MigrationRunStatus.Interrupted))
            {
                // Only other import runs of the same store are cancelled, and only those of the
                // undone run, or all of them when every run is undone.
                if(undoneRun.Id != run.Id && undoneRun.Mode == MigrationRunMode.Import && undoneRun.StoreId == storeId && (undoRunId <= 0 || undoneRun.Id == undoRunId))
                {
                    await _runService.MarkCancelledAsync(undoneRun.Id);
                    await LogAsync(context, MigrationLogLevel.Info, $"The {undoneRun.Status.ToString().ToLowerInvariant()} run #{undoneRun.Id} was cancelled.");
                }
            }

            // Redirect records of the run are removed up front, and their count is logged only
            // when it is above 0.
            var removedRedirects = await _redirectService.DeleteByRunAsync(undoRunId, storeId);
            if(removedRedirects > 0)
            {
                await LogAsync(context, MigrationLogLevel.Info, $"{removedRedirects} redirects removed.");
            }

            // Collects every type given to HandleAsync, so the leftover pass can pick up the types
            // that no handler lists.
            var handledTypes = new HashSet<WixEntityType>();

            async Task HandleAsync(WixEntityType[] entityTypes, Func<MigrationMap, Task<UndoAction>> undo)
            {
                handledTypes.UnionWith(entityTypes);

                await UndoTypesAsync(context, undoRunId, entityTypes, undo);
            }

            // Each call finishes all rows of its types before the next starts. This order puts
            // shipments before orders, orders before customers, addresses before customers, and
            // media and variants before products, which later checks such as hasOrders and the
            // picture-owner lookup depend on.
            await HandleAsync(new[] { WixEntityType.WixRedirect }, _ => Task.FromResult(UndoAction.Unlinked));
            await HandleAsync(new[] { WixEntityType.OrderFulfillment }, map => UndoShipmentAsync(map, hardDelete));
            await HandleAsync(new[] { WixEntityType.OrderLineItem, WixEntityType.OrderPayment, WixEntityType.OrderRefund }, _ => Task.FromResult(UndoAction.Unlinked)); // Removed along with their order.
            // The count of orders deleted is the growth of Succeeded across the order step alone.
            // With 12 before and 15 after, context.Bag gets 3.
            var succeededBeforeOrders = step.Succeeded;
            await HandleAsync(new[] { WixEntityType.Order }, map => UndoOrderAsync(map, hardDelete));
            context.Bag["UndoDeletedOrders"] = step.Succeeded - succeededBeforeOrders;
            await HandleAsync(new[] { WixEntityType.GiftCard }, map => UndoGiftCardAsync(map));
            await HandleAsync(new[] { WixEntityType.Coupon, WixEntityType.DiscountRule }, map => UndoDiscountAsync(map));
            await HandleAsync(new[] { WixEntityType.Comment }, map => UndoCommentAsync(map));
            await HandleAsync(new[] { WixEntityType.BlogPost }, map => UndoBlogPostAsync(map, hardDelete));
            await HandleAsync(new[] { WixEntityType.BlogCategory, WixEntityType.BlogTag, WixEntityType.SitePage }, _ => Task.FromResult(UndoAction.Unlinked));
            // A run id above 0 tells the menu restore that a single run is being undone.
            await HandleAsync(new[] { WixEntityType.NopMenu }, map => UndoMenuAsync(map, undoRunId > 0, hardDelete));
            await HandleAsync(new[] { WixEntityType.CustomerAddress }, map => UndoAddressAsync(map, storeId, hardDelete));
            await HandleAsync(new[] { WixEntityType.Guest, WixEntityType.Contact, WixEntityType.Member }, map => UndoCustomerAsync(context, map, hardDelete));
            await HandleAsync(new[] { WixEntityType.ProductMedia }, map => UndoMediaAsync(map, storeId, hardDelete));
            await HandleAsync(new[] { WixEntityType.ProductVariant, WixEntityType.InventoryItem, WixEntityType.CategoryProduct }, _ => Task.FromResult(UndoAction.Unlinked)); // Removed along with their product.
            await HandleAsync(new[] { WixEntityType.Product }, map => UndoProductAsync(context, map, hardDelete));
            await HandleAsync(new[] { WixEntityType.Category }, map => UndoCategoryAsync(map, hardDelete));
            await HandleAsync(new[] { WixEntityType.Brand }, map => UndoBrandAsync(map, hardDelete));
            await HandleAsync(new[] { WixEntityType.Location }, map => UndoWarehouseAsync(map));

            // Any WixEntityType that no handler above lists is unlinked here, so those map rows of
            // the run are also removed.
            var unhandled = Enum.GetValues<WixEntityType>().Except(handledTypes).ToArray();
            if(unhandled.Any())
            {
                await UndoTypesAsync(context, undoRunId, unhandled, _ => Task.FromResult(UndoAction.Unlinked));
            }

            // Caches are cleared after all data changes, so reads that follow do not see entities
            // or map and redirect rows that have been deleted.
            await _staticCacheManager.ClearAsync();
            _mapService.ClearCache();
            await _redirectService.ClearCacheAsync();

            // Any failed row makes the step CompletedWithErrors and turns the final log entry into
            // a warning.
            step.Status = step.Failed > 0 ? MigrationStepStatus.CompletedWithErrors : MigrationStepStatus.Completed;
            step.FinishedOnUtc = DateTime.UtcNow;
            step.Message = $"{step.Succeeded} deleted, {step.Updated} restored, {step.Skipped} unlinked, {step.Failed} failed.";
            await SaveProgressAsync(context);

            await LogAsync(context, step.Failed > 0 ? MigrationLogLevel.Warning : MigrationLogLevel.Info, "Completed: " + step.Message);

            return step.Failed == 0;
        }
    }
}
