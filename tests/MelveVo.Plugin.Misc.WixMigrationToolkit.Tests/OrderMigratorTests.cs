using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Discounts;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Tests;

[Collection(HostCollection.Name)]
public class OrderMigratorTests
{
    private readonly HostFixture _host;

    public OrderMigratorTests(HostFixture host)
    {
        _host = host;
    }

    private static string OrderJson(string id, string buyer, string paymentStatus, string fulfillmentStatus, string extra = "") =>
        ($"{{'id':'{id}','status':'APPROVED','paymentStatus':'{paymentStatus}','fulfillmentStatus':'{fulfillmentStatus}'," +
         $"'createdDate':'2021-03-04T05:06:07Z','buyerInfo':{{{buyer}}}{extra}," +
         "'lineItems':[{'id':'l1','quantity':2,'itemType':{'preset':'PHYSICAL'},'physicalProperties':{'shippable':true}}]}").Replace('\'', '"');

    /// <summary>A nop customer that a Customers-step map row (member or contact) points at</summary>
    private static async Task<Customer> MappedCustomerAsync(MigratorHarness h, WixEntityType type, string key)
    {
        var customer = new Customer { CustomerGuid = Guid.NewGuid(), Email = $"{Guid.NewGuid():N}@example.com", Active = true, CreatedOnUtc = DateTime.UtcNow };
        await h.Get<ICustomerService>().InsertCustomerAsync(customer);
        await h.Get<MigrationMapService>().SaveAsync(h.Context.StoreId, type, key, NopEntityNames.Customer, customer.Id, h.Context.Run.Id);
        return customer;
    }

    private static async Task<Order> GetOrderAsync(MigratorHarness h, string key)
    {
        var map = await h.Get<MigrationMapService>().GetAsync(h.Context.StoreId, key);
        Assert.Equal(WixEntityType.Order, map.EntityType);
        return await h.Get<IOrderService>().GetOrderByIdAsync(map.NopEntityId);
    }

    [Fact]
    public async Task LoadCreatesTheOrderForTheMappedMemberWithAddressesShippingCouponUsageAndNumber()
    {
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Orders, settings =>
        {
            settings.RecordDiscountUsage = true;
            settings.OrderNumberMode = OrderNumberMode.WixNumber;
            settings.OrderNumberPrefix = "T-";
        });
        var (id, memberId, couponId) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
        var member = await MappedCustomerAsync(h, WixEntityType.Member, WixKey.For("member", memberId));
        var discount = new Discount { Name = "Coupon", RequiresCouponCode = true, CouponCode = couponId, IsActive = true };
        await h.Get<IDiscountService>().InsertDiscountAsync(discount);
        await h.Get<MigrationMapService>().SaveAsync(h.Context.StoreId, WixEntityType.Coupon, WixKey.For(WixKey.Coupon, couponId),
            MigrationMapService.DiscountEntityName, discount.Id, h.Context.Run.Id);
        var key = WixKey.For(WixEntityType.Order, id);
        await h.StageAsync(WixEntityType.Order, key, OrderJson(id, $"'memberId':'{memberId}','email':'buyer@example.com'", "NOT_PAID", "NOT_FULFILLED",
            $",'appliedDiscounts':[{{'coupon':{{'id':'{couponId}'}}}}],'zendatra_transactions':{{'payments':[{{'id':'p1'," +
            "'regularPaymentDetails':{'status':'AUTHORIZED','gatewayTransactionId':'tx-1'}}]},'additionalFees':[{'priceWithTax':'2.00','priceBeforeTax':{'amount':'1.60'}}]," +
            "'billingInfo':{'address':{'addressLine':'1 Bill St','city':'Billtown'},'contactDetails':{'firstName':'Bea','phone':'555 0101'}}," +
            "'shippingInfo':{'title':'Post'},'shippingAddress':{'addressLine':'2 Ship Rd','city':'Shipville'}," +
            "'priceSummary':{'total':{'amount':'7.10'},'tax':{'amount':'1.50'},'shipping':{'amount':'4.00'}}"));

        await h.LoadAsync(h.Create<OrderMigrator>());

        Assert.Equal(1, h.Context.Step.Succeeded);
        var order = await GetOrderAsync(h, key);
        Assert.Equal(member.Id, order.CustomerId);
        Assert.Equal("T-" + id, order.CustomOrderNumber);
        Assert.Equal("tx-1", order.AuthorizationTransactionId);
        Assert.Equal((7.10m, 1.50m), (order.OrderTotal, order.OrderTax));
        Assert.Equal((4m, 4m, 2m, 1.60m), (order.OrderShippingInclTax, order.OrderShippingExclTax,
            order.PaymentMethodAdditionalFeeInclTax, order.PaymentMethodAdditionalFeeExclTax));
        var billing = await h.Get<IAddressService>().GetAddressByIdAsync(order.BillingAddressId);
        Assert.Equal(("1 Bill St", "Billtown", "Bea", "555 0101", "buyer@example.com"),
            (billing.Address1, billing.City, billing.FirstName, billing.PhoneNumber, billing.Email));
        var shipping = await h.Get<IAddressService>().GetAddressByIdAsync(order.ShippingAddressId!.Value);
        Assert.Equal(("2 Ship Rd", "Shipville", "buyer@example.com"), (shipping.Address1, shipping.City, shipping.Email));
        Assert.Equal(1, (await h.Get<IDiscountService>().GetAllDiscountUsageHistoryAsync(discount.Id, order.Id)).TotalCount);
        Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc), h.Context.Bag["OrdersCreated"]);
        Assert.DoesNotContain(await h.Get<MigrationLogService>().GetLastAsync(h.Context.Run.Id, 50), log => log.Message.Contains("totals differ"));
    }

    [Fact]
    public async Task OrderOfABuyerWithoutAnAccountGoesToAGuestThatKeepsTheOrderEmail()
    {
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Orders);
        var id = Guid.NewGuid().ToString("N");
        var key = WixKey.For(WixEntityType.Order, id);
        await h.StageAsync(WixEntityType.Order, key, OrderJson(id, $"'email':'guest.{id}@example.com'", "PAID", "NOT_FULFILLED"));

        await h.LoadAsync(h.Create<OrderMigrator>());

        var order = await GetOrderAsync(h, key);
        Assert.Equal($"guest.{id}@example.com", (await h.Get<ICustomerService>().GetCustomerByIdAsync(order.CustomerId)).Email);
    }

    [Fact]
    public async Task ReloadOfALoadedOrderSkipsUnlessOverwriteThenSyncsItsStatuses()
    {
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Orders, settings =>
        {
            settings.OverwriteExisting = false;
            settings.UpdateOnlyChanged = true;
        });
        var (id, contactId) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
        var contact = await MappedCustomerAsync(h, WixEntityType.Contact, WixKey.For("contact", contactId));
        var key = WixKey.For(WixEntityType.Order, id);
        var buyer = $"'contactId':'{contactId}'";
        var migrator = h.Create<OrderMigrator>();
        await h.StageAsync(WixEntityType.Order, key, OrderJson(id, buyer, "NOT_PAID", "NOT_FULFILLED"));
        await h.LoadAsync(migrator);
        var first = await GetOrderAsync(h, key);
        Assert.Equal((OrderStatus.Processing, PaymentStatus.Pending, ShippingStatus.NotYetShipped), (first.OrderStatus, first.PaymentStatus, first.ShippingStatus));
        Assert.Equal(contact.Id, first.CustomerId);

        await h.StageAsync(WixEntityType.Order, key, OrderJson(id, buyer, "PAID", "FULFILLED"));
        await h.LoadAsync(migrator);
        Assert.Equal(1, h.Context.Step.Skipped);
        Assert.Equal(OrderStatus.Processing, (await GetOrderAsync(h, key)).OrderStatus);

        h.Context.Settings.OverwriteExisting = true;
        await h.StageAsync(WixEntityType.Order, key, OrderJson(id, buyer, "PAID", "FULFILLED"));
        await h.LoadAsync(migrator);
        Assert.Equal(1, h.Context.Step.Updated);
        var updated = await GetOrderAsync(h, key);
        Assert.Equal(first.Id, updated.Id);
        Assert.Equal((OrderStatus.Complete, PaymentStatus.Paid, ShippingStatus.Shipped), (updated.OrderStatus, updated.PaymentStatus, updated.ShippingStatus));
    }
}
