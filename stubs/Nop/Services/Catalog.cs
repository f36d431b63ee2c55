// Stand-in for nopCommerce (the host): the catalog services of Nop.Services.Catalog (categories, manufacturers,
// products, product attributes, product tags and templates).
using System.Net;
using System.Xml.Linq;
using Nop.Services.Stores;

namespace Nop.Services.Catalog
{
    #region Categories

    public interface ICategoryService
    {
        /// <summary>Gets a category by id; null for 0 or a missing category.</summary>
        Task<Category> GetCategoryByIdAsync(int categoryId);

        Task InsertCategoryAsync(Category category);

        Task UpdateCategoryAsync(Category category);

        /// <summary>Marks a category deleted and moves its subcategories to the top level.</summary>
        Task DeleteCategoryAsync(Category category);

        /// <summary>Gets the categories that are not deleted; unpublished ones only with showHidden; for a store when storeId is set.</summary>
        Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false);

        /// <summary>Gets the category mappings of a product, by display order.</summary>
        Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId);

        Task InsertProductCategoryAsync(ProductCategory productCategory);

        /// <summary>Gets the mapping of a discount to a category; null when there is none.</summary>
        Task<DiscountCategoryMapping> GetDiscountAppliedToCategoryAsync(int categoryId, int discountId);

        Task InsertDiscountCategoryMappingAsync(DiscountCategoryMapping discountCategoryMapping);
    }

    public class CategoryService : ICategoryService
    {
        protected readonly IRepository<Category> _categoryRepository;
        protected readonly IRepository<ProductCategory> _productCategoryRepository;
        protected readonly IRepository<DiscountCategoryMapping> _discountCategoryMappingRepository;
        protected readonly IRepository<StoreMapping> _storeMappingRepository;

        public CategoryService(IRepository<Category> categoryRepository,
            IRepository<ProductCategory> productCategoryRepository,
            IRepository<DiscountCategoryMapping> discountCategoryMappingRepository,
            IRepository<StoreMapping> storeMappingRepository)
        {
            _categoryRepository = categoryRepository;
            _productCategoryRepository = productCategoryRepository;
            _discountCategoryMappingRepository = discountCategoryMappingRepository;
            _storeMappingRepository = storeMappingRepository;
        }

        public virtual Task<Category> GetCategoryByIdAsync(int categoryId) => _categoryRepository.GetByIdAsync(categoryId);

        public virtual Task InsertCategoryAsync(Category category) => _categoryRepository.InsertAsync(category);

        public virtual Task UpdateCategoryAsync(Category category) => _categoryRepository.UpdateAsync(category);

        public virtual async Task DeleteCategoryAsync(Category category)
        {
            ArgumentNullException.ThrowIfNull(category);

            category.Deleted = true;
            await _categoryRepository.UpdateAsync(category);

            var subcategories = await _categoryRepository.Table
                .Where(item => item.ParentCategoryId == category.Id)
                .ToListAsync();
            foreach (var subcategory in subcategories)
            {
                subcategory.ParentCategoryId = 0;
                await _categoryRepository.UpdateAsync(subcategory);
            }
        }

        public virtual async Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false)
        {
            var query = _categoryRepository.Table.Where(category => !category.Deleted);
            if (!showHidden)
                query = query.Where(category => category.Published);
            query = await query.LimitToStoreAsync(_storeMappingRepository, storeId);

            // The result is a flat order by parent id, then display order; nopCommerce returns
            // tree order, with each category followed by its subcategories. Without showHidden,
            // nopCommerce also filters by the current customer's roles (ACL), which this does not.
            return await query
                .OrderBy(category => category.ParentCategoryId)
                .ThenBy(category => category.DisplayOrder)
                .ThenBy(category => category.Id)
                .ToListAsync();
        }

        public virtual async Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId)
        {
            if (productId == 0)
                return new List<ProductCategory>();

            // Every mapping of the product comes back; nopCommerce, with showHidden false by
            // default, leaves out mappings to deleted, unpublished, other-store or role-restricted
            // categories.
            return await _productCategoryRepository.Table
                .Where(mapping => mapping.ProductId == productId)
                .OrderBy(mapping => mapping.DisplayOrder)
                .ThenBy(mapping => mapping.Id)
                .ToListAsync();
        }

        public virtual Task InsertProductCategoryAsync(ProductCategory productCategory) =>
            _productCategoryRepository.InsertAsync(productCategory);

        public virtual Task<DiscountCategoryMapping> GetDiscountAppliedToCategoryAsync(int categoryId, int discountId) =>
            _discountCategoryMappingRepository.Table
                .FirstOrDefaultAsync(mapping => mapping.EntityId == categoryId && mapping.DiscountId == discountId);

        public virtual Task InsertDiscountCategoryMappingAsync(DiscountCategoryMapping discountCategoryMapping) =>
            _discountCategoryMappingRepository.InsertAsync(discountCategoryMapping);
    }

    #endregion

    #region Manufacturers

    public interface IManufacturerService
    {
        /// <summary>Gets a manufacturer by id; null for 0 or a missing manufacturer.</summary>
        Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId);

        /// <summary>Gets the manufacturers that are not deleted, by name; unpublished ones only with showHidden.</summary>
        Task<IPagedList<Manufacturer>> GetAllManufacturersAsync(string manufacturerName = "",
            int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false);

        Task InsertManufacturerAsync(Manufacturer manufacturer);

        Task UpdateManufacturerAsync(Manufacturer manufacturer);

        /// <summary>Marks a manufacturer deleted.</summary>
        Task DeleteManufacturerAsync(Manufacturer manufacturer);

        /// <summary>Gets the manufacturer mappings of a product.</summary>
        Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId);

        Task InsertProductManufacturerAsync(ProductManufacturer productManufacturer);
    }

    public class ManufacturerService : IManufacturerService
    {
        protected readonly IRepository<Manufacturer> _manufacturerRepository;
        protected readonly IRepository<ProductManufacturer> _productManufacturerRepository;

        public ManufacturerService(IRepository<Manufacturer> manufacturerRepository,
            IRepository<ProductManufacturer> productManufacturerRepository)
        {
            _manufacturerRepository = manufacturerRepository;
            _productManufacturerRepository = productManufacturerRepository;
        }

        public virtual Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId) => _manufacturerRepository.GetByIdAsync(manufacturerId);

        public virtual Task<IPagedList<Manufacturer>> GetAllManufacturersAsync(string manufacturerName = "",
            int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false)
        {
            var query = _manufacturerRepository.Table.Where(manufacturer => !manufacturer.Deleted);
            if (!showHidden)
                query = query.Where(manufacturer => manufacturer.Published);
            if (!string.IsNullOrWhiteSpace(manufacturerName))
                query = query.Where(manufacturer => manufacturer.Name.Contains(manufacturerName));

            // This sorts by name; nopCommerce sorts manufacturers by display order, then id, and
            // takes a storeId between name and page index, so positional calls line up
            // differently. Without showHidden, nopCommerce also applies store and ACL filters.
            return query.OrderBy(manufacturer => manufacturer.Name).ThenBy(manufacturer => manufacturer.Id)
                .ToPagedListAsync(pageIndex, pageSize);
        }

        public virtual Task InsertManufacturerAsync(Manufacturer manufacturer) => _manufacturerRepository.InsertAsync(manufacturer);

        public virtual Task UpdateManufacturerAsync(Manufacturer manufacturer) => _manufacturerRepository.UpdateAsync(manufacturer);

        public virtual async Task DeleteManufacturerAsync(Manufacturer manufacturer)
        {
            ArgumentNullException.ThrowIfNull(manufacturer);

            manufacturer.Deleted = true;
            await _manufacturerRepository.UpdateAsync(manufacturer);
        }

        /// <summary>
        /// This orders by id alone and keeps every mapping; nopCommerce orders by display order,
        /// then id, and without showHidden drops mappings to deleted, unpublished or filtered-out
        /// manufacturers.
        /// </summary>
        public virtual async Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId) =>
            await _productManufacturerRepository.Table
                .Where(mapping => mapping.ProductId == productId)
                .OrderBy(mapping => mapping.Id)
                .ToListAsync();

        public virtual Task InsertProductManufacturerAsync(ProductManufacturer productManufacturer) =>
            _productManufacturerRepository.InsertAsync(productManufacturer);
    }

    #endregion

    #region Products

    public interface IProductService
    {
        /// <summary>Gets a product by id; null for 0 or a missing product.</summary>
        Task<Product> GetProductByIdAsync(int productId);

        Task InsertProductAsync(Product product);

        Task UpdateProductAsync(Product product);

        /// <summary>Marks a product deleted.</summary>
        Task DeleteProductAsync(Product product);

        /// <summary>Gets the product that is not deleted with the SKU; null when there is none.</summary>
        Task<Product> GetProductBySkuAsync(string sku);

        /// <summary>Gets the picture mappings of a product, by display order.</summary>
        Task<IList<ProductPicture>> GetProductPicturesByProductIdAsync(int productId);

        Task InsertProductPictureAsync(ProductPicture productPicture);

        Task DeleteProductPictureAsync(ProductPicture productPicture);

        Task InsertProductVideoAsync(ProductVideo productVideo);

        /// <summary>Gets the warehouse stock records of a product.</summary>
        Task<IList<ProductWarehouseInventory>> GetAllProductWarehouseInventoryRecordsAsync(int productId);

        Task InsertProductWarehouseInventoryAsync(ProductWarehouseInventory pwi);

        Task UpdateProductWarehouseInventoryAsync(ProductWarehouseInventory pwi);

        /// <summary>Writes a stock quantity history entry; nothing for a zero adjustment.</summary>
        Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity,
            int warehouseId = 0, string message = "", int? combinationId = null);

        /// <summary>
        /// Changes the stock of a product whose inventory is managed (of its warehouse when it uses several) and
        /// writes a history entry.
        /// </summary>
        Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "");

        /// <summary>Gets the mapping of a discount to a product; null when there is none.</summary>
        Task<DiscountProductMapping> GetDiscountAppliedToProductAsync(int productId, int discountId);

        Task InsertDiscountProductMappingAsync(DiscountProductMapping discountProductMapping);
    }

    public class ProductService : IProductService
    {
        protected readonly IRepository<Product> _productRepository;
        protected readonly IRepository<ProductWarehouseInventory> _productWarehouseInventoryRepository;
        protected readonly IRepository<StockQuantityHistory> _stockQuantityHistoryRepository;
        protected readonly IRepository<DiscountProductMapping> _discountProductMappingRepository;
        protected readonly IRepository<ProductPicture> _productPictureRepository;
        protected readonly IRepository<ProductVideo> _productVideoRepository;

        public ProductService(IRepository<Product> productRepository,
            IRepository<ProductWarehouseInventory> productWarehouseInventoryRepository,
            IRepository<StockQuantityHistory> stockQuantityHistoryRepository,
            IRepository<DiscountProductMapping> discountProductMappingRepository,
            IRepository<ProductPicture> productPictureRepository,
            IRepository<ProductVideo> productVideoRepository)
        {
            _productRepository = productRepository;
            _productWarehouseInventoryRepository = productWarehouseInventoryRepository;
            _stockQuantityHistoryRepository = stockQuantityHistoryRepository;
            _discountProductMappingRepository = discountProductMappingRepository;
            _productPictureRepository = productPictureRepository;
            _productVideoRepository = productVideoRepository;
        }

        public virtual Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);

        public virtual Task InsertProductAsync(Product product) => _productRepository.InsertAsync(product);

        public virtual Task UpdateProductAsync(Product product) => _productRepository.UpdateAsync(product);

        public virtual async Task DeleteProductAsync(Product product)
        {
            ArgumentNullException.ThrowIfNull(product);

            product.Deleted = true;
            await _productRepository.UpdateAsync(product);
        }

        public virtual Task<Product> GetProductBySkuAsync(string sku) =>
            string.IsNullOrWhiteSpace(sku)
                ? Task.FromResult<Product>(null)
                : _productRepository.Table.OrderBy(product => product.Id).FirstOrDefaultAsync(product => !product.Deleted && product.Sku == sku.Trim());

        public virtual async Task<IList<ProductPicture>> GetProductPicturesByProductIdAsync(int productId) =>
            await _productPictureRepository.Table
                .Where(mapping => mapping.ProductId == productId)
                .OrderBy(mapping => mapping.DisplayOrder)
                .ThenBy(mapping => mapping.Id)
                .ToListAsync();

        public virtual Task InsertProductPictureAsync(ProductPicture productPicture) => _productPictureRepository.InsertAsync(productPicture);

        public virtual Task DeleteProductPictureAsync(ProductPicture productPicture) => _productPictureRepository.DeleteAsync(productPicture);

        public virtual Task InsertProductVideoAsync(ProductVideo productVideo) => _productVideoRepository.InsertAsync(productVideo);

        public virtual async Task<IList<ProductWarehouseInventory>> GetAllProductWarehouseInventoryRecordsAsync(int productId) =>
            await _productWarehouseInventoryRepository.Table
                .Where(pwi => pwi.ProductId == productId)
                .OrderBy(pwi => pwi.Id)
                .ToListAsync();

        public virtual Task InsertProductWarehouseInventoryAsync(ProductWarehouseInventory pwi) =>
            _productWarehouseInventoryRepository.InsertAsync(pwi);

        public virtual Task UpdateProductWarehouseInventoryAsync(ProductWarehouseInventory pwi) =>
            _productWarehouseInventoryRepository.UpdateAsync(pwi);

        public virtual async Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity,
            int warehouseId = 0, string message = "", int? combinationId = null)
        {
            ArgumentNullException.ThrowIfNull(product);

            if (quantityAdjustment == 0)
                return;

            await _stockQuantityHistoryRepository.InsertAsync(new StockQuantityHistory
            {
                ProductId = product.Id,
                CombinationId = combinationId,
                WarehouseId = warehouseId > 0 ? warehouseId : null,
                QuantityAdjustment = quantityAdjustment,
                StockQuantity = stockQuantity,
                Message = message,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        /// <summary>
        /// This does less than nopCommerce. A ManageStockByAttributes product is left unchanged
        /// here, where nopCommerce adjusts the matching combination. A multi-warehouse change goes
        /// straight into one record's StockQuantity, where nopCommerce reserves or unblocks
        /// ReservedQuantity across warehouses. No low-stock action, such as disabling the buy
        /// button or unpublishing, and no notification follows.
        /// </summary>
        public virtual async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "")
        {
            ArgumentNullException.ThrowIfNull(product);

            if (quantityToChange == 0 || product.ManageInventoryMethod != ManageInventoryMethod.ManageStock)
                return;

            if (product.UseMultipleWarehouses)
            {
                //the change goes to the product's own warehouse record, else to the first one
                var records = await GetAllProductWarehouseInventoryRecordsAsync(product.Id);
                var record = records.FirstOrDefault(pwi => pwi.WarehouseId == product.WarehouseId) ?? records.FirstOrDefault();
                if (record != null)
                {
                    record.StockQuantity += quantityToChange;
                    await UpdateProductWarehouseInventoryAsync(record);
                    await AddStockQuantityHistoryEntryAsync(product, quantityToChange, record.StockQuantity, record.WarehouseId, message);
                    return;
                }
            }

            product.StockQuantity += quantityToChange;
            await UpdateProductAsync(product);
            await AddStockQuantityHistoryEntryAsync(product, quantityToChange, product.StockQuantity, product.WarehouseId, message);
        }

        public virtual Task<DiscountProductMapping> GetDiscountAppliedToProductAsync(int productId, int discountId) =>
            _discountProductMappingRepository.Table
                .FirstOrDefaultAsync(mapping => mapping.EntityId == productId && mapping.DiscountId == discountId);

        public virtual Task InsertDiscountProductMappingAsync(DiscountProductMapping discountProductMapping) =>
            _discountProductMappingRepository.InsertAsync(discountProductMapping);
    }

    #endregion

    #region Product attributes

    public interface IProductAttributeService
    {
        /// <summary>Gets an attribute combination by id; null for 0 or a missing combination.</summary>
        Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId);

        Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination);

        /// <summary>Gets the product attributes, by name.</summary>
        Task<IPagedList<ProductAttribute>> GetAllProductAttributesAsync(int pageIndex = 0, int pageSize = int.MaxValue);

        Task InsertProductAttributeAsync(ProductAttribute productAttribute);

        /// <summary>Gets the attribute mappings of a product, by display order.</summary>
        Task<IList<ProductAttributeMapping>> GetProductAttributeMappingsByProductIdAsync(int productId);

        Task InsertProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping);

        /// <summary>Gets the values of an attribute mapping, by display order.</summary>
        Task<IList<ProductAttributeValue>> GetProductAttributeValuesAsync(int productAttributeMappingId);

        Task InsertProductAttributeValueAsync(ProductAttributeValue productAttributeValue);

        /// <summary>Gets the attribute combinations of a product.</summary>
        Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId);

        Task InsertProductAttributeCombinationAsync(ProductAttributeCombination combination);

        /// <summary>Gets the pictures of an attribute combination.</summary>
        Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int combinationId);

        Task InsertProductAttributeCombinationPictureAsync(ProductAttributeCombinationPicture productAttributeCombinationPicture);
    }

    public class ProductAttributeService : IProductAttributeService
    {
        protected readonly IRepository<ProductAttribute> _productAttributeRepository;
        protected readonly IRepository<ProductAttributeMapping> _productAttributeMappingRepository;
        protected readonly IRepository<ProductAttributeValue> _productAttributeValueRepository;
        protected readonly IRepository<ProductAttributeCombination> _productAttributeCombinationRepository;
        protected readonly IRepository<ProductAttributeCombinationPicture> _productAttributeCombinationPictureRepository;

        public ProductAttributeService(IRepository<ProductAttribute> productAttributeRepository,
            IRepository<ProductAttributeMapping> productAttributeMappingRepository,
            IRepository<ProductAttributeValue> productAttributeValueRepository,
            IRepository<ProductAttributeCombination> productAttributeCombinationRepository,
            IRepository<ProductAttributeCombinationPicture> productAttributeCombinationPictureRepository)
        {
            _productAttributeRepository = productAttributeRepository;
            _productAttributeMappingRepository = productAttributeMappingRepository;
            _productAttributeValueRepository = productAttributeValueRepository;
            _productAttributeCombinationRepository = productAttributeCombinationRepository;
            _productAttributeCombinationPictureRepository = productAttributeCombinationPictureRepository;
        }

        public virtual Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId) =>
            _productAttributeCombinationRepository.GetByIdAsync(productAttributeCombinationId);

        public virtual Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination) =>
            _productAttributeCombinationRepository.UpdateAsync(combination);

        public virtual Task<IPagedList<ProductAttribute>> GetAllProductAttributesAsync(int pageIndex = 0, int pageSize = int.MaxValue) =>
            _productAttributeRepository.Table.OrderBy(attribute => attribute.Name).ThenBy(attribute => attribute.Id)
                .ToPagedListAsync(pageIndex, pageSize);

        public virtual Task InsertProductAttributeAsync(ProductAttribute productAttribute) =>
            _productAttributeRepository.InsertAsync(productAttribute);

        public virtual async Task<IList<ProductAttributeMapping>> GetProductAttributeMappingsByProductIdAsync(int productId) =>
            await _productAttributeMappingRepository.Table
                .Where(mapping => mapping.ProductId == productId)
                .OrderBy(mapping => mapping.DisplayOrder)
                .ThenBy(mapping => mapping.Id)
                .ToListAsync();

        public virtual Task InsertProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping) =>
            _productAttributeMappingRepository.InsertAsync(productAttributeMapping);

        public virtual async Task<IList<ProductAttributeValue>> GetProductAttributeValuesAsync(int productAttributeMappingId) =>
            await _productAttributeValueRepository.Table
                .Where(value => value.ProductAttributeMappingId == productAttributeMappingId)
                .OrderBy(value => value.DisplayOrder)
                .ThenBy(value => value.Id)
                .ToListAsync();

        public virtual Task InsertProductAttributeValueAsync(ProductAttributeValue productAttributeValue) =>
            _productAttributeValueRepository.InsertAsync(productAttributeValue);

        public virtual async Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId) =>
            await _productAttributeCombinationRepository.Table
                .Where(combination => combination.ProductId == productId)
                .OrderBy(combination => combination.Id)
                .ToListAsync();

        public virtual Task InsertProductAttributeCombinationAsync(ProductAttributeCombination combination) =>
            _productAttributeCombinationRepository.InsertAsync(combination);

        public virtual async Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int combinationId) =>
            await _productAttributeCombinationPictureRepository.Table
                .Where(picture => picture.ProductAttributeCombinationId == combinationId)
                .OrderBy(picture => picture.Id)
                .ToListAsync();

        public virtual Task InsertProductAttributeCombinationPictureAsync(ProductAttributeCombinationPicture productAttributeCombinationPicture) =>
            _productAttributeCombinationPictureRepository.InsertAsync(productAttributeCombinationPicture);
    }

    /// <summary>
    /// The attributes XML of an order item or combination:
    /// &lt;Attributes&gt;&lt;ProductAttribute ID="mapping id"&gt;&lt;ProductAttributeValue&gt;&lt;Value&gt;value id or text&lt;/Value&gt;...
    /// and one &lt;GiftCardInfo&gt; with the recipient, the sender and the message.
    /// </summary>
    internal static class AttributesXml
    {
        public const string RootElement = "Attributes";
        public const string AttributeElement = "ProductAttribute";
        public const string ValueElement = "ProductAttributeValue";
        public const string GiftCardElement = "GiftCardInfo";

        public static XDocument Parse(string attributesXml)
        {
            if (string.IsNullOrWhiteSpace(attributesXml))
                return new XDocument(new XElement(RootElement));

            // Malformed XML throws XmlException here, while nopCommerce's parser catches the error
            // and returns an empty string.
            var document = XDocument.Parse(attributesXml);
            if (document.Root == null)
                document.Add(new XElement(RootElement));

            return document;
        }
    }

    public interface IProductAttributeParser
    {
        /// <summary>Adds a value of an attribute mapping to the attributes XML and returns the XML.</summary>
        string AddProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping, string value, int? quantity = null);

        /// <summary>Sets the gift card information of the attributes XML (replacing any there) and returns the XML.</summary>
        string AddGiftCardAttribute(string attributesXml, string recipientName, string recipientEmail,
            string senderName, string senderEmail, string giftCardMessage);
    }

    public class ProductAttributeParser : IProductAttributeParser
    {
        public virtual string AddProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping, string value, int? quantity = null)
        {
            ArgumentNullException.ThrowIfNull(productAttributeMapping);

            var document = AttributesXml.Parse(attributesXml);
            var id = productAttributeMapping.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The ID is matched as text, so "05" or " 5" is not mapping 5 here, while nopCommerce
            // trims the ID and compares it as a number.
            var attribute = document.Root!.Elements(AttributesXml.AttributeElement).FirstOrDefault(element => (string)element.Attribute("ID") == id);
            if (attribute == null)
            {
                attribute = new XElement(AttributesXml.AttributeElement, new XAttribute("ID", id));
                document.Root.Add(attribute);
            }

            var valueElement = new XElement(AttributesXml.ValueElement, new XElement("Value", value ?? string.Empty));
            if (quantity > 1)
                valueElement.Add(new XElement("Quantity", quantity.Value));
            attribute.Add(valueElement);

            return document.Root.ToString(SaveOptions.DisableFormatting);
        }

        public virtual string AddGiftCardAttribute(string attributesXml, string recipientName, string recipientEmail,
            string senderName, string senderEmail, string giftCardMessage)
        {
            var document = AttributesXml.Parse(attributesXml);
            document.Root!.Elements(AttributesXml.GiftCardElement).Remove();
            document.Root.Add(new XElement(AttributesXml.GiftCardElement,
                new XElement("RecipientName", recipientName ?? string.Empty),
                new XElement("RecipientEmail", recipientEmail ?? string.Empty),
                new XElement("SenderName", senderName ?? string.Empty),
                new XElement("SenderEmail", senderEmail ?? string.Empty),
                new XElement("Message", giftCardMessage ?? string.Empty)));

            return document.Root.ToString(SaveOptions.DisableFormatting);
        }
    }

    public interface IProductAttributeFormatter
    {
        /// <summary>Formats the attributes XML of a product as HTML lines: "attribute: value", then the gift card information.</summary>
        Task<string> FormatAttributesAsync(Product product, string attributesXml);
    }

    public class ProductAttributeFormatter : IProductAttributeFormatter
    {
        protected const string Separator = "<br />";

        protected readonly IRepository<ProductAttribute> _productAttributeRepository;
        protected readonly IRepository<ProductAttributeMapping> _productAttributeMappingRepository;
        protected readonly IRepository<ProductAttributeValue> _productAttributeValueRepository;

        public ProductAttributeFormatter(IRepository<ProductAttribute> productAttributeRepository,
            IRepository<ProductAttributeMapping> productAttributeMappingRepository,
            IRepository<ProductAttributeValue> productAttributeValueRepository)
        {
            _productAttributeRepository = productAttributeRepository;
            _productAttributeMappingRepository = productAttributeMappingRepository;
            _productAttributeValueRepository = productAttributeValueRepository;
        }

        /// <summary>
        /// This renders no price adjustments, download links or localized names, which
        /// nopCommerce's formatter adds by default with renderPrices and hyperlinks on.
        /// </summary>
        public virtual async Task<string> FormatAttributesAsync(Product product, string attributesXml)
        {
            ArgumentNullException.ThrowIfNull(product);

            var document = AttributesXml.Parse(attributesXml);
            var lines = new List<string>();

            foreach (var attributeElement in document.Root!.Elements(AttributesXml.AttributeElement))
            {
                if (!int.TryParse((string)attributeElement.Attribute("ID"), out var mappingId))
                    continue;

                var mapping = await _productAttributeMappingRepository.GetByIdAsync(mappingId);
                if (mapping == null || mapping.ProductId != product.Id)
                    continue;

                var attribute = await _productAttributeRepository.GetByIdAsync(mapping.ProductAttributeId);
                var attributeName = !string.IsNullOrEmpty(mapping.TextPrompt) ? mapping.TextPrompt : attribute?.Name;

                foreach (var value in attributeElement.Elements(AttributesXml.ValueElement).Select(element => (string)element.Element("Value")))
                {
                    if (string.IsNullOrEmpty(value))
                        continue;

                    //a value is the id of one of the mapping's values, else the text the customer entered
                    var valueText = value;
                    if (int.TryParse(value, out var valueId)
                        && await _productAttributeValueRepository.GetByIdAsync(valueId) is { } attributeValue
                        && attributeValue.ProductAttributeMappingId == mapping.Id)
                        valueText = attributeValue.Name;

                    lines.Add($"{WebUtility.HtmlEncode(attributeName)}: {WebUtility.HtmlEncode(valueText)}");
                }
            }

            if (product.IsGiftCard && document.Root.Element(AttributesXml.GiftCardElement) is { } giftCard)
            {
                string Part(string name) => WebUtility.HtmlEncode((string)giftCard.Element(name) ?? string.Empty);

                if (product.GiftCardType == GiftCardType.Virtual)
                {
                    lines.Add($"From: {Part("SenderName")} &lt;{Part("SenderEmail")}&gt;");
                    lines.Add($"For: {Part("RecipientName")} &lt;{Part("RecipientEmail")}&gt;");
                }
                else
                {
                    lines.Add($"From: {Part("SenderName")}");
                    lines.Add($"For: {Part("RecipientName")}");
                }
            }

            return string.Join(Separator, lines);
        }
    }

    #endregion

    #region Product tags

    public interface IProductTagService
    {
        /// <summary>Gets the tags of a product.</summary>
        Task<IList<ProductTag>> GetAllProductTagsByProductIdAsync(int productId);

        /// <summary>Sets the tags of a product: tags are found or created by name, and the product's other tags are unmapped.</summary>
        Task UpdateProductTagsAsync(Product product, string[] productTags);
    }

    public class ProductTagService : IProductTagService
    {
        protected readonly IRepository<ProductTag> _productTagRepository;
        protected readonly IRepository<ProductProductTagMapping> _productProductTagMappingRepository;

        public ProductTagService(IRepository<ProductTag> productTagRepository,
            IRepository<ProductProductTagMapping> productProductTagMappingRepository)
        {
            _productTagRepository = productTagRepository;
            _productProductTagMappingRepository = productProductTagMappingRepository;
        }

        public virtual async Task<IList<ProductTag>> GetAllProductTagsByProductIdAsync(int productId) =>
            await (from tag in _productTagRepository.Table
                   join mapping in _productProductTagMappingRepository.Table on tag.Id equals mapping.ProductTagId
                   where mapping.ProductId == productId
                   orderby tag.Id
                   select tag).ToListAsync();

        /// <summary>
        /// No SEO slug is saved for the tags; nopCommerce's version also validates and saves a URL
        /// record for each tag it maps.
        /// </summary>
        public virtual async Task UpdateProductTagsAsync(Product product, string[] productTags)
        {
            ArgumentNullException.ThrowIfNull(product);

            var names = (productTags ?? []).Select(name => name?.Trim()).Where(name => !string.IsNullOrEmpty(name))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var mappings = await _productProductTagMappingRepository.Table.Where(mapping => mapping.ProductId == product.Id).ToListAsync();
            var current = await GetAllProductTagsByProductIdAsync(product.Id);

            foreach (var tag in current.Where(tag => !names.Contains(tag.Name, StringComparer.OrdinalIgnoreCase)))
                foreach (var mapping in mappings.Where(mapping => mapping.ProductTagId == tag.Id))
                    await _productProductTagMappingRepository.DeleteAsync(mapping);

            foreach (var name in names.Where(name => !current.Any(tag => string.Equals(tag.Name, name, StringComparison.OrdinalIgnoreCase))))
            {
                var tag = await _productTagRepository.Table.FirstOrDefaultAsync(item => item.Name.ToLower() == name.ToLower());
                if (tag == null)
                {
                    tag = new ProductTag { Name = name };
                    await _productTagRepository.InsertAsync(tag);
                }

                await _productProductTagMappingRepository.InsertAsync(new ProductProductTagMapping { ProductId = product.Id, ProductTagId = tag.Id });
            }
        }
    }

    #endregion

    #region Templates

    public interface IProductTemplateService
    {
        Task<IList<ProductTemplate>> GetAllProductTemplatesAsync();
    }

    public class ProductTemplateService : IProductTemplateService
    {
        protected readonly IRepository<ProductTemplate> _productTemplateRepository;

        public ProductTemplateService(IRepository<ProductTemplate> productTemplateRepository)
        {
            _productTemplateRepository = productTemplateRepository;
        }

        /// <summary>
        /// This orders by id only; nopCommerce orders templates by display order, then id, so the
        /// first template in the list can differ.
        /// </summary>
        public virtual async Task<IList<ProductTemplate>> GetAllProductTemplatesAsync() =>
            await _productTemplateRepository.Table.OrderBy(template => template.Id).ToListAsync();
    }

    public interface ICategoryTemplateService
    {
        Task<IList<CategoryTemplate>> GetAllCategoryTemplatesAsync();
    }

    public class CategoryTemplateService : ICategoryTemplateService
    {
        protected readonly IRepository<CategoryTemplate> _categoryTemplateRepository;

        public CategoryTemplateService(IRepository<CategoryTemplate> categoryTemplateRepository)
        {
            _categoryTemplateRepository = categoryTemplateRepository;
        }

        /// <summary>
        /// This orders by id only, where nopCommerce orders by display order, then id.
        /// </summary>
        public virtual async Task<IList<CategoryTemplate>> GetAllCategoryTemplatesAsync() =>
            await _categoryTemplateRepository.Table.OrderBy(template => template.Id).ToListAsync();
    }

    public interface IManufacturerTemplateService
    {
        Task<IList<ManufacturerTemplate>> GetAllManufacturerTemplatesAsync();
    }

    public class ManufacturerTemplateService : IManufacturerTemplateService
    {
        protected readonly IRepository<ManufacturerTemplate> _manufacturerTemplateRepository;

        public ManufacturerTemplateService(IRepository<ManufacturerTemplate> manufacturerTemplateRepository)
        {
            _manufacturerTemplateRepository = manufacturerTemplateRepository;
        }

        /// <summary>
        /// This orders by id only, where nopCommerce orders by display order, then id.
        /// </summary>
        public virtual async Task<IList<ManufacturerTemplate>> GetAllManufacturerTemplatesAsync() =>
            await _manufacturerTemplateRepository.Table.OrderBy(template => template.Id).ToListAsync();
    }

    #endregion
}
