// Stand-in for nopCommerce (the host): settings kept per store in the setting table.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Nop.Core.Caching;

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool clearCacheAfterUpdate = true)
            where T : ISettings, new();

        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
            bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();

        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
            where T : ISettings, new();

        Task DeleteSettingAsync<T>() where T : ISettings, new();

        Task ClearCacheAsync();
    }

    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }

    /// <summary>
    /// Each property of a settings class is one row named "{class}.{property}" (lower case); a store's row overrides the row of store 0.
    /// </summary>
    public class SettingService : ISettingService
    {
        protected readonly IRepository<Setting> _settingRepository;

        public SettingService(IRepository<Setting> settingRepository)
        {
            _settingRepository = settingRepository;
        }

        protected static string GetKey(Type type, string propertyName) => $"{type.Name}.{propertyName}".ToLowerInvariant();

        protected static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            keySelector.Body is MemberExpression { Member: PropertyInfo property }
                ? GetKey(typeof(T), property.Name)
                : throw new ArgumentException("Expression is not a property", nameof(keySelector));

        protected static IEnumerable<PropertyInfo> GetProperties(Type type) =>
            type.GetProperties().Where(p => p.CanRead && p.CanWrite);

        protected static string ToValue(object value, Type type)
        {
            if (value == null)
                return null;
            var converter = TypeDescriptor.GetConverter(type);
            return converter.CanConvertTo(typeof(string)) && converter.CanConvertFrom(typeof(string))
                ? converter.ConvertToInvariantString(value)
                : JsonSerializer.Serialize(value, type);
        }

        protected static object FromValue(string value, Type type)
        {
            var converter = TypeDescriptor.GetConverter(type);
            return converter.CanConvertFrom(typeof(string))
                ? converter.ConvertFromInvariantString(value)
                : JsonSerializer.Deserialize(value, type);
        }

        protected virtual async Task SetSettingAsync(string key, string value, int storeId)
        {
            var setting = await _settingRepository.Table.FirstOrDefaultAsync(s => s.Name == key && s.StoreId == storeId);
            if (setting == null)
            {
                await _settingRepository.InsertAsync(new Setting { Name = key, Value = value ?? string.Empty, StoreId = storeId });
                return;
            }

            setting.Value = value ?? string.Empty;
            await _settingRepository.UpdateAsync(setting);
        }

        public virtual async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            var rows = await _settingRepository.Table
                .Where(s => s.Name.StartsWith(prefix) && (s.StoreId == 0 || s.StoreId == storeId))
                .ToListAsync();

            var settings = new T();
            foreach (var property in GetProperties(typeof(T)))
            {
                var key = GetKey(typeof(T), property.Name);
                var row = rows.FirstOrDefault(s => s.Name == key && s.StoreId == storeId && storeId > 0)
                    ?? rows.FirstOrDefault(s => s.Name == key && s.StoreId == 0);
                if (row == null)
                    continue;

                try
                {
                    property.SetValue(settings, FromValue(row.Value, property.PropertyType));
                }
                catch (Exception exception) when (exception is FormatException or NotSupportedException or ArgumentException or JsonException)
                {
                    // a value that no longer fits its property keeps the default
                }
            }

            return settings;
        }

        public virtual async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in GetProperties(typeof(T)))
                await SetSettingAsync(GetKey(typeof(T), property.Name), ToValue(property.GetValue(settings), property.PropertyType), storeId);
        }

        /// <summary>
        /// nopCommerce's overload also takes a store id; this stub always writes the store-0 row
        /// and ignores clearCacheAfterUpdate.
        /// </summary>
        public virtual async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
            bool clearCacheAfterUpdate = true) where T : ISettings, new()
        {
            await SetSettingAsync(GetKey(keySelector), ToValue(keySelector.Compile()(settings), typeof(TPropType)), 0);
        }

        /// <summary>
        /// clearCache is ignored here, since this stub keeps no settings cache.
        /// </summary>
        public virtual async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
            bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            var key = GetKey(keySelector);
            if (overrideForStore || storeId == 0)
                await SetSettingAsync(key, ToValue(keySelector.Compile()(settings), typeof(TPropType)), storeId);
            else
                await _settingRepository.DeleteAsync(s => s.Name == key && s.StoreId == storeId);
        }

        public virtual async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
            int storeId = 0) where T : ISettings, new()
        {
            var key = GetKey(keySelector);
            return await _settingRepository.Table.AnyAsync(s => s.Name == key && s.StoreId == storeId);
        }

        public virtual async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            await _settingRepository.DeleteAsync(s => s.Name.StartsWith(prefix));
        }

        /// <summary>
        /// This stub does nothing here because it reads the table on every load, while
        /// nopCommerce's service clears its cached settings.
        /// </summary>
        public virtual Task ClearCacheAsync() => Task.CompletedTask;
    }
}
