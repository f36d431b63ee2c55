// Stand-in for nopCommerce (the host): the data layer, IRepository<T> on linq2db over a SQLite file.
using System.Linq.Expressions;
using System.Reflection;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.Mapping;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Metadata;
using LinqToDB.SqlQuery;
using Nop.Data.Mapping;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }

        Task<TEntity> GetByIdAsync(int? id);

        Task InsertAsync(TEntity entity);

        Task InsertAsync(IList<TEntity> entities);

        Task UpdateAsync(TEntity entity);

        Task DeleteAsync(TEntity entity);

        Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
    }

    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        protected readonly NopDataProvider _dataProvider;

        public EntityRepository(NopDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        public IQueryable<TEntity> Table => new DataContext(_dataProvider.Options).GetTable<TEntity>();

        public async Task<TEntity> GetByIdAsync(int? id)
        {
            if (!id.HasValue || id.Value == 0)
                return null;

            return await Table.FirstOrDefaultAsync(entity => entity.Id == id.Value);
        }

        /// <summary>
        /// This and the other writes here publish no entity event, unlike nopCommerce's repository,
        /// so consumers of inserted, updated or deleted events do not run.
        /// </summary>
        public async Task InsertAsync(TEntity entity)
        {
            await using var db = _dataProvider.CreateConnection();
            entity.Id = await db.InsertWithInt32IdentityAsync(entity);
        }

        public async Task InsertAsync(IList<TEntity> entities)
        {
            await using var db = _dataProvider.CreateConnection();
            await using var transaction = await db.BeginTransactionAsync();
            foreach (var entity in entities)
                entity.Id = await db.InsertWithInt32IdentityAsync(entity);
            await transaction.CommitAsync();
        }

        public async Task UpdateAsync(TEntity entity)
        {
            await using var db = _dataProvider.CreateConnection();
            await db.UpdateAsync(entity);
        }

        /// <summary>
        /// This always removes the row; nopCommerce's repository instead sets Deleted on an
        /// ISoftDeletedEntity and updates it.
        /// </summary>
        public async Task DeleteAsync(TEntity entity)
        {
            await using var db = _dataProvider.CreateConnection();
            await db.DeleteAsync(entity);
        }

        public async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
        {
            await using var db = _dataProvider.CreateConnection();
            return await db.GetTable<TEntity>().Where(predicate).DeleteAsync();
        }
    }

    /// <summary>
    /// The SQLite database: connection options, the mapping of entities to tables and the creation of the host's tables.
    /// </summary>
    public class NopDataProvider
    {
        public NopDataProvider(string dataDirectory)
        {
            DataDirectory = dataDirectory;
            Directory.CreateDirectory(dataDirectory);
            ConnectionString = $"Data Source={Path.Combine(dataDirectory, "nop.db")}";
            var mappingSchema = new MappingSchema();
            mappingSchema.AddMetadataReader(new EntityMetadataReader());
            Options = new DataOptions().UseSQLite(ConnectionString, SQLiteProvider.Microsoft).UseMappingSchema(mappingSchema);
        }

        public string DataDirectory { get; }

        public string ConnectionString { get; }

        public DataOptions Options { get; }

        public DataConnection CreateConnection() => new(Options);

        /// <summary>
        /// Creates a table for each entity of the stand-in that has none yet.
        /// </summary>
        public void CreateHostTables()
        {
            using var db = CreateConnection();
            db.Execute("PRAGMA journal_mode=WAL");
            var createTable = typeof(DataExtensions).GetMethods().Single(m => m.Name == nameof(DataExtensions.CreateTable)
                && m.GetParameters().Length == 9);
            foreach (var type in typeof(NopDataProvider).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseEntity)) && !t.IsAbstract))
            {
                createTable.MakeGenericMethod(type).Invoke(null,
                    [db, null, null, null, null, null, DefaultNullable.None, null, TableOptions.CreateIfNotExists]);
            }
        }
    }

    /// <summary>
    /// Maps entities as the host does: the table is named by INameCompatibility or after the type, Id is the identity key,
    /// and every read-write property of a plain type is a column (enum wrappers are not).
    /// </summary>
    public class EntityMetadataReader : IMetadataReader
    {
        public MappingAttribute[] GetAttributes(Type type) =>
            type.IsSubclassOf(typeof(BaseEntity)) ? [new TableAttribute(NameCompatibilityManager.GetTableName(type))] : [];

        public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo)
        {
            if (!type.IsSubclassOf(typeof(BaseEntity)) || memberInfo is not PropertyInfo property)
                return [];

            if (!IsColumn(property))
                return [new NotColumnAttribute()];

            return property.Name == nameof(BaseEntity.Id)
                ? [new ColumnAttribute { IsPrimaryKey = true, IsIdentity = true }]
                : [new ColumnAttribute(NameCompatibilityManager.GetColumnName(type, property.Name))
                {
                    CanBeNull = !property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null
                }];
        }

        public MemberInfo[] GetDynamicColumns(Type type) => [];

        public string GetObjectID() => "." + nameof(EntityMetadataReader) + ".";

        public static bool IsColumn(PropertyInfo property)
        {
            if (!property.CanRead || !property.CanWrite)
                return false;
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            return !type.IsEnum && (type.IsPrimitive || type == typeof(string) || type == typeof(decimal)
                || type == typeof(DateTime) || type == typeof(Guid) || type == typeof(byte[]));
        }
    }

    public static class DataSettingsManager
    {
        public static bool DatabaseInstalled { get; set; }

        /// <summary>
        /// This returns only the flag, which is false until set; nopCommerce decides it from
        /// whether its data settings hold a connection string.
        /// </summary>
        public static bool IsDatabaseInstalled() => DatabaseInstalled;
    }
}

namespace Nop.Data.Mapping
{
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }

        Dictionary<(Type type, string name), string> ColumnName { get; }
    }

    /// <summary>
    /// Table and column names that the INameCompatibility classes of loaded assemblies give.
    /// </summary>
    public static class NameCompatibilityManager
    {
        private static List<INameCompatibility> _compatibilities;

        private static List<INameCompatibility> Compatibilities => _compatibilities ??= AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic)
            .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
            .Where(t => typeof(INameCompatibility).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
            .Select(t => (INameCompatibility)Activator.CreateInstance(t))
            .ToList();

        public static string GetTableName(Type type) =>
            Compatibilities.Select(c => c.TableNames.GetValueOrDefault(type)).FirstOrDefault(name => name != null) ?? type.Name;

        public static string GetColumnName(Type type, string propertyName) =>
            Compatibilities.Select(c => c.ColumnName.GetValueOrDefault((type, propertyName))).FirstOrDefault(name => name != null) ?? propertyName;
    }
}

namespace Nop.Data.Extensions
{
    using FluentMigrator;
    using FluentMigrator.Builders.Create.Table;
    using Nop.Data.Mapping;

    public static class FluentMigratorExtensions
    {
        /// <summary>
        /// Creates the table of an entity under the name that INameCompatibility gives, one column per mapped property.
        /// </summary>
        public static void TableFor<TEntity>(this Migration migration) where TEntity : BaseEntity
        {
            var type = typeof(TEntity);
            // No entity builder is applied, unlike nopCommerce, so foreign keys, indexes and
            // column lengths that a builder for the entity would set are absent; columns come from
            // the properties alone.
            var table = migration.Create.Table(NameCompatibilityManager.GetTableName(type));
            foreach (var property in type.GetProperties().Where(EntityMetadataReader.IsColumn))
            {
                var column = table.WithColumn(NameCompatibilityManager.GetColumnName(type, property.Name));
                if (property.Name == nameof(BaseEntity.Id))
                {
                    column.AsInt32().PrimaryKey().Identity();
                    continue;
                }

                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                ICreateTableColumnOptionOrWithColumnSyntax typed = propertyType switch
                {
                    _ when propertyType == typeof(int) => column.AsInt32(),
                    _ when propertyType == typeof(long) => column.AsInt64(),
                    _ when propertyType == typeof(bool) => column.AsBoolean(),
                    _ when propertyType == typeof(decimal) => column.AsDecimal(18, 4),
                    _ when propertyType == typeof(double) => column.AsDouble(),
                    _ when propertyType == typeof(DateTime) => column.AsDateTime2(),
                    _ when propertyType == typeof(Guid) => column.AsGuid(),
                    _ when propertyType == typeof(byte[]) => column.AsBinary(int.MaxValue),
                    _ => column.AsString(int.MaxValue)
                };

                if (property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) == null)
                    typed.NotNullable();
                else
                    typed.Nullable();
            }
        }
    }
}

namespace Nop.Data.Migrations
{
    using System.Globalization;
    using FluentMigrator;

    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }
    }
}
