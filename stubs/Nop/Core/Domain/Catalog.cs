// Stand-in for nopCommerce (the host): its domain types, holding only what the plugin uses.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Catalog;

public class Product : BaseEntity, ISlugSupported, IStoreMappingSupported
{
    public string Name { get; set; }

    public string Sku { get; set; }

    public bool Deleted { get; set; }

    public int ProductTypeId { get; set; }

    public ProductType ProductType
    {
        get => (ProductType)ProductTypeId;
        set => ProductTypeId = (int)value;
    }

    public int ProductTemplateId { get; set; }

    public string AdminComment { get; set; }

    public decimal Price { get; set; }

    public decimal ProductCost { get; set; }

    public bool Published { get; set; }

    public bool VisibleIndividually { get; set; }

    public bool IsGiftCard { get; set; }

    public int GiftCardTypeId { get; set; }

    public GiftCardType GiftCardType
    {
        get => (GiftCardType)GiftCardTypeId;
        set => GiftCardTypeId = (int)value;
    }

    public bool IsShipEnabled { get; set; }

    public int OrderMinimumQuantity { get; set; }

    public int OrderMaximumQuantity { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public int ManageInventoryMethodId { get; set; }

    public ManageInventoryMethod ManageInventoryMethod
    {
        get => (ManageInventoryMethod)ManageInventoryMethodId;
        set => ManageInventoryMethodId = (int)value;
    }

    public bool UseMultipleWarehouses { get; set; }

    public int StockQuantity { get; set; }

    public int WarehouseId { get; set; }

    public int VendorId { get; set; }

    public string ShortDescription { get; set; }

    public string FullDescription { get; set; }

    public string MetaTitle { get; set; }

    public string MetaDescription { get; set; }

    public string Gtin { get; set; }

    public decimal OldPrice { get; set; }

    public decimal Weight { get; set; }

    public int TaxCategoryId { get; set; }

    public bool LimitedToStores { get; set; }

    public int BackorderModeId { get; set; }

    public BackorderMode BackorderMode
    {
        get => (BackorderMode)BackorderModeId;
        set => BackorderModeId = (int)value;
    }
}

public class Category : BaseEntity, ISlugSupported, IStoreMappingSupported
{
    public string Name { get; set; }

    public string Description { get; set; }

    public string MetaTitle { get; set; }

    public string MetaDescription { get; set; }

    public int ParentCategoryId { get; set; }

    public int CategoryTemplateId { get; set; }

    public int PageSize { get; set; }

    public bool AllowCustomersToSelectPageSize { get; set; }

    public string PageSizeOptions { get; set; }

    public int DisplayOrder { get; set; }

    public bool Published { get; set; }

    public bool LimitedToStores { get; set; }

    public int PictureId { get; set; }

    public bool Deleted { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public class Manufacturer : BaseEntity, ISlugSupported, IStoreMappingSupported
{
    public string Name { get; set; }

    public string Description { get; set; }

    public string MetaTitle { get; set; }

    public int ManufacturerTemplateId { get; set; }

    public int PageSize { get; set; }

    public bool AllowCustomersToSelectPageSize { get; set; }

    public string PageSizeOptions { get; set; }

    public bool Published { get; set; }

    public bool LimitedToStores { get; set; }

    public bool Deleted { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public class ProductCategory : BaseEntity
{
    public int ProductId { get; set; }

    public int CategoryId { get; set; }

    public int DisplayOrder { get; set; }
}

public class ProductManufacturer : BaseEntity
{
    public int ProductId { get; set; }

    public int ManufacturerId { get; set; }
}

public class ProductAttributeCombination : BaseEntity
{
    public int ProductId { get; set; }

    public string Sku { get; set; }

    public string AttributesXml { get; set; }

    public int StockQuantity { get; set; }

    public bool AllowOutOfStockOrders { get; set; }

    public decimal? OverriddenPrice { get; set; }
}

public class ProductAttributeCombinationPicture : BaseEntity
{
    public int ProductAttributeCombinationId { get; set; }

    public int PictureId { get; set; }
}

public class ProductPicture : BaseEntity
{
    public int ProductId { get; set; }

    public int PictureId { get; set; }

    public int DisplayOrder { get; set; }
}

public class ProductVideo : BaseEntity
{
    public int ProductId { get; set; }

    public int VideoId { get; set; }

    public int DisplayOrder { get; set; }
}

public class ProductTag : BaseEntity
{
    public string Name { get; set; }
}

public class ProductProductTagMapping : BaseEntity
{
    public int ProductId { get; set; }

    public int ProductTagId { get; set; }
}

public class ProductWarehouseInventory : BaseEntity
{
    public int ProductId { get; set; }

    public int WarehouseId { get; set; }

    public int StockQuantity { get; set; }
}

public class ProductAttribute : BaseEntity
{
    public string Name { get; set; }
}

public class ProductAttributeMapping : BaseEntity
{
    public int ProductId { get; set; }

    public int ProductAttributeId { get; set; }

    public string TextPrompt { get; set; }

    public bool IsRequired { get; set; }

    public int AttributeControlTypeId { get; set; }

    public AttributeControlType AttributeControlType
    {
        get => (AttributeControlType)AttributeControlTypeId;
        set => AttributeControlTypeId = (int)value;
    }

    public int DisplayOrder { get; set; }
}

public class ProductAttributeValue : BaseEntity
{
    public int ProductAttributeMappingId { get; set; }

    public string Name { get; set; }

    public string ColorSquaresRgb { get; set; }

    public decimal PriceAdjustment { get; set; }

    public int DisplayOrder { get; set; }
}

public class StockQuantityHistory : BaseEntity
{
    public int ProductId { get; set; }

    public int? CombinationId { get; set; }

    public int? WarehouseId { get; set; }

    public int QuantityAdjustment { get; set; }

    public int StockQuantity { get; set; }

    public string Message { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

public class ProductTemplate : BaseEntity
{
}

public class CategoryTemplate : BaseEntity
{
}

public class ManufacturerTemplate : BaseEntity
{
}

public class CatalogSettings : ISettings
{
    public int ProductUrlStructureTypeId { get; set; }

    public int DefaultCategoryPageSize { get; set; }

    public string DefaultCategoryPageSizeOptions { get; set; }

    public int DefaultManufacturerPageSize { get; set; }

    public string DefaultManufacturerPageSizeOptions { get; set; }
}

public enum ProductType
{
    /// <summary>
    /// SimpleProduct is 0 here, while nopCommerce numbers it 5, so a ProductTypeId written through
    /// this stub does not match the host's value.
    /// </summary>
    SimpleProduct = 0
}

public enum ManageInventoryMethod
{
    DontManageStock = 0,
    ManageStockByAttributes = 2,
    /// <summary>
    /// ManageStock is 10 here, while nopCommerce numbers it 1. DontManageStock at 0 and
    /// ManageStockByAttributes at 2 agree with the host.
    /// </summary>
    ManageStock = 10
}

public enum BackorderMode
{
    NoBackorders = 0,
    AllowQtyBelow0 = 1
}

public enum AttributeControlType
{
    DropdownList = 1,
    TextBox = 4,
    ColorSquares = 40
}

public enum GiftCardType
{
    Virtual = 0
}
