using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using Nop.Core;
using Nop.Core.Domain.Discounts;
using Nop.Data;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services;

/// <summary>
/// The Wix-to-nop map: which nop entity each Wix source key became, per store. Rows read once are kept for the
/// lifetime of the service (one run or one request).
/// </summary>
public class MigrationMapService
{
    #region Constants

    /// <summary>
    /// The nop entity name of the maps of discounts
    /// </summary>
    public const string DiscountEntityName = nameof(Discount);

    #endregion

    #region Fields

    protected readonly IRepository<MigrationMap> _mapRepository;
    protected readonly Dictionary<(int StoreId, string SourceKey), MigrationMap> _cache = [];

    #endregion

    #region Ctor

    public MigrationMapService(IRepository<MigrationMap> mapRepository)
    {
        _mapRepository = mapRepository;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Keeps rows in the cache and returns them
    /// </summary>
    protected IList<MigrationMap> Remember(IList<MigrationMap> maps)
    {
        foreach (var map in maps)
            _cache[(map.StoreId, map.SourceKey)] = map;

        return maps;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the hash that tells whether a source item changed since it was loaded
    /// </summary>
    public static string GetContentHash(string json) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json ?? string.Empty)));

    /// <summary>
    /// Gets the map of a source key
    /// </summary>
    public virtual async Task<MigrationMap> GetAsync(int storeId, string sourceKey)
    {
        if (string.IsNullOrEmpty(sourceKey))
            return null;

        if (_cache.TryGetValue((storeId, sourceKey), out var cached))
            return cached;

        var map = await _mapRepository.Table.FirstOrDefaultAsync(item => item.StoreId == storeId && item.SourceKey == sourceKey);
        if (map != null)
            _cache[(storeId, sourceKey)] = map;

        return map;
    }

    /// <summary>
    /// Gets the nop entity id of a source key; 0 when it has no map
    /// </summary>
    public virtual async Task<int> GetNopIdAsync(int storeId, string sourceKey) => (await GetAsync(storeId, sourceKey))?.NopEntityId ?? 0;

    /// <summary>
    /// Loads the maps of the given source keys into the cache
    /// </summary>
    public virtual async Task<IList<MigrationMap>> GetManyAsync(int storeId, IEnumerable<string> sourceKeys)
    {
        var missing = sourceKeys.Where(key => !string.IsNullOrEmpty(key) && !_cache.ContainsKey((storeId, key))).Distinct().ToList();
        foreach (var chunk in missing.Chunk(WixMigrationDefaults.SqlInChunk))
            Remember(await _mapRepository.Table.Where(map => map.StoreId == storeId && chunk.Contains(map.SourceKey)).ToListAsync());

        return sourceKeys.Where(key => !string.IsNullOrEmpty(key) && _cache.ContainsKey((storeId, key)))
            .Select(key => _cache[(storeId, key)]).ToList();
    }

    /// <summary>
    /// Gets the maps of one type
    /// </summary>
    public virtual async Task<IList<MigrationMap>> GetByTypeAsync(int storeId, WixEntityType entityType) =>
        Remember(await _mapRepository.Table.Where(map => map.StoreId == storeId && map.EntityTypeId == (int)entityType)
            .OrderBy(map => map.Id).ToListAsync());

    /// <summary>
    /// Loads the maps of one type into the cache
    /// </summary>
    public virtual Task PreloadAsync(int storeId, WixEntityType entityType) => GetByTypeAsync(storeId, entityType);

    /// <summary>
    /// Gets the map of one type by its slug (or e-mail), case-insensitively
    /// </summary>
    public virtual async Task<MigrationMap> GetBySlugAsync(int storeId, WixEntityType entityType, string slug)
    {
        if (string.IsNullOrEmpty(slug))
            return null;

        var value = slug.ToLowerInvariant();
        return await _mapRepository.Table.FirstOrDefaultAsync(map => map.StoreId == storeId && map.EntityTypeId == (int)entityType
            && map.Slug.ToLower() == value);
    }

    /// <summary>
    /// Gets the map of one type that points at a nop entity
    /// </summary>
    public virtual Task<MigrationMap> GetByNopIdAsync(int storeId, WixEntityType entityType, int nopEntityId) =>
        _mapRepository.Table.FirstOrDefaultAsync(map => map.StoreId == storeId && map.EntityTypeId == (int)entityType
            && map.NopEntityId == nopEntityId);

    /// <summary>
    /// Gets the map whose old Wix path is the given normalized path
    /// </summary>
    public virtual Task<MigrationMap> GetByPathAsync(int storeId, string normalizedPath)
    {
        var hash = MigrationRedirectService.GetPathHash(storeId, normalizedPath);
        return _mapRepository.Table.FirstOrDefaultAsync(map => map.StoreId == storeId && map.SourcePathHash == hash);
    }

    /// <summary>
    /// Gets a map
    /// </summary>
    public virtual Task<MigrationMap> GetByIdAsync(int id) => _mapRepository.GetByIdAsync(id);

    /// <summary>
    /// Gets a batch of the maps of the given types that a run wrote last (all runs when runId is 0), in id order after a map id
    /// </summary>
    public virtual async Task<IList<MigrationMap>> GetForUndoAsync(int runId, int storeId, WixEntityType[] entityTypes, int afterId, int take)
    {
        var typeIds = entityTypes.Select(type => (int)type).ToList();
        return await _mapRepository.Table
            .Where(map => map.StoreId == storeId && typeIds.Contains(map.EntityTypeId) && map.Id > afterId && (runId <= 0 || map.RunId == runId))
            .OrderBy(map => map.Id)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// Searches maps
    /// </summary>
    public virtual Task<IPagedList<MigrationMap>> SearchAsync(int? storeId = null, int? entityTypeId = null, int? runId = null,
        string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _mapRepository.Table;
        if (storeId > 0)
            query = query.Where(map => map.StoreId == storeId.Value);
        if (entityTypeId > 0)
            query = query.Where(map => map.EntityTypeId == entityTypeId.Value);
        if (runId > 0)
            query = query.Where(map => map.RunId == runId.Value);
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var text = searchText.Trim();
            query = query.Where(map => map.SourceKey.Contains(text) || map.Slug.Contains(text) || map.SourcePath.Contains(text)
                || map.NopEntityName.Contains(text));
        }

        return query.OrderBy(map => map.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Saves the map of a source key: inserts it, or updates the row the key already has
    /// </summary>
    public virtual async Task SaveAsync(int storeId, WixEntityType entityType, string sourceKey, string nopEntityName, int nopEntityId,
        int runId, bool createdByPlugin = false, string slug = null, int parentNopEntityId = 0, DateTime? updatedAt = null,
        string contentHash = null, string extraJson = null, string sourcePath = null)
    {
        var map = await GetAsync(storeId, sourceKey) ?? new MigrationMap
        {
            StoreId = storeId,
            SourceKey = sourceKey,
            CreatedByRunId = runId,
            CreatedOnUtc = DateTime.UtcNow
        };

        map.EntityType = entityType;
        map.NopEntityName = nopEntityName;
        map.NopEntityId = nopEntityId;
        map.RunId = runId;
        map.CreatedByPlugin = createdByPlugin;
        map.Slug = slug;
        map.ParentNopEntityId = parentNopEntityId;
        map.SourceModifiedUtc = updatedAt;
        map.ContentHash = contentHash;
        map.ExtraJson = extraJson;
        map.SourcePath = sourcePath;
        map.SourcePathHash = string.IsNullOrEmpty(sourcePath) ? null : MigrationRedirectService.GetPathHash(storeId, sourcePath);
        map.UpdatedOnUtc = DateTime.UtcNow;

        if (map.Id == 0)
            await _mapRepository.InsertAsync(map);
        else
            await _mapRepository.UpdateAsync(map);

        _cache[(storeId, sourceKey)] = map;
    }

    /// <summary>
    /// Deletes a map
    /// </summary>
    public virtual async Task DeleteAsync(MigrationMap map)
    {
        await _mapRepository.DeleteAsync(map);
        _cache.Remove((map.StoreId, map.SourceKey));
    }

    /// <summary>
    /// Deletes maps by id
    /// </summary>
    public virtual async Task DeleteAsync(int[] ids)
    {
        if (ids.Length == 0)
            return;

        foreach (var chunk in ids.Chunk(WixMigrationDefaults.SqlInChunk))
            await _mapRepository.DeleteAsync(map => chunk.Contains(map.Id));

        var deleted = ids.ToHashSet();
        foreach (var key in _cache.Where(item => deleted.Contains(item.Value.Id)).Select(item => item.Key).ToList())
            _cache.Remove(key);
    }

    /// <summary>
    /// Forgets the rows read so far
    /// </summary>
    public virtual void ClearCache() => _cache.Clear();

    #endregion
}
