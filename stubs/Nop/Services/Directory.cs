// Stand-in for nopCommerce (the host): the currency, country, state/province and measure services of Nop.Services.Directory.

namespace Nop.Services.Directory
{
    #region Currencies

    public interface ICurrencyService
    {
        /// <summary>Gets a currency by id; null for 0 or a missing currency.</summary>
        Task<Currency> GetCurrencyByIdAsync(int currencyId);

        /// <summary>Gets a currency by its code, compared without case; null when there is none.</summary>
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);

        Task InsertCurrencyAsync(Currency currency);

        /// <summary>Converts an amount in a currency into the primary store currency, through the currencies' rates.</summary>
        Task<decimal> ConvertToPrimaryStoreCurrencyAsync(decimal amount, Currency sourceCurrency);
    }

    public class CurrencyService : ICurrencyService
    {
        protected readonly IRepository<Currency> _currencyRepository;
        protected readonly CurrencySettings _currencySettings;

        public CurrencyService(IRepository<Currency> currencyRepository, CurrencySettings currencySettings)
        {
            _currencyRepository = currencyRepository;
            _currencySettings = currencySettings;
        }

        public virtual Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);

        public virtual async Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
        {
            if (string.IsNullOrWhiteSpace(currencyCode))
                return null;

            var code = currencyCode.Trim().ToLowerInvariant();
            return await _currencyRepository.Table
                .Where(currency => currency.CurrencyCode.ToLower() == code)
                .OrderBy(currency => currency.DisplayOrder)
                .ThenBy(currency => currency.Id)
                .FirstOrDefaultAsync();
        }

        public virtual async Task InsertCurrencyAsync(Currency currency)
        {
            ArgumentNullException.ThrowIfNull(currency);

            if (currency.CreatedOnUtc == default)
                currency.CreatedOnUtc = DateTime.UtcNow;
            if (currency.UpdatedOnUtc == default)
                currency.UpdatedOnUtc = currency.CreatedOnUtc;

            await _currencyRepository.InsertAsync(currency);
        }

        public virtual async Task<decimal> ConvertToPrimaryStoreCurrencyAsync(decimal amount, Currency sourceCurrency)
        {
            ArgumentNullException.ThrowIfNull(sourceCurrency);

            var primaryCurrency = await GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            if (primaryCurrency != null && primaryCurrency.Id == sourceCurrency.Id)
                return amount;

            //rates are relative to one exchange rate currency; the primary store currency's rate is 1 unless set otherwise
            if (sourceCurrency.Rate == decimal.Zero)
                throw new InvalidOperationException($"Exchange rate not found for currency [{sourceCurrency.Name}]");

            var primaryRate = primaryCurrency is { Rate: > decimal.Zero } ? primaryCurrency.Rate : decimal.One;

            return amount / sourceCurrency.Rate * primaryRate;
        }
    }

    #endregion

    #region Countries and states

    public interface ICountryService
    {
        /// <summary>Gets a country by its two-letter ISO code, compared without case; null when there is none.</summary>
        Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
    }

    public class CountryService : ICountryService
    {
        protected readonly IRepository<Country> _countryRepository;

        public CountryService(IRepository<Country> countryRepository)
        {
            _countryRepository = countryRepository;
        }

        public virtual async Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode)
        {
            if (string.IsNullOrWhiteSpace(twoLetterIsoCode))
                return null;

            var code = twoLetterIsoCode.Trim().ToUpperInvariant();
            return await _countryRepository.Table
                .Where(country => country.TwoLetterIsoCode.ToUpper() == code)
                .OrderBy(country => country.Id)
                .FirstOrDefaultAsync();
        }
    }

    public interface IStateProvinceService
    {
        /// <summary>Gets the states/provinces of a country, by display order; unpublished ones only with showHidden.</summary>
        Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false);
    }

    public class StateProvinceService : IStateProvinceService
    {
        protected readonly IRepository<StateProvince> _stateProvinceRepository;

        public StateProvinceService(IRepository<StateProvince> stateProvinceRepository)
        {
            _stateProvinceRepository = stateProvinceRepository;
        }

        public virtual async Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false)
        {
            //names are not localized in the stand-in, so the language does not change the order
            var query = _stateProvinceRepository.Table.Where(state => state.CountryId == countryId);
            if (!showHidden)
                query = query.Where(state => state.Published);

            return await query.OrderBy(state => state.DisplayOrder).ThenBy(state => state.Name).ToListAsync();
        }
    }

    #endregion

    #region Measures

    public interface IMeasureService
    {
        /// <summary>Gets a measure dimension by id; null for 0 or a missing one.</summary>
        Task<MeasureDimension> GetMeasureDimensionByIdAsync(int measureDimensionId);

        /// <summary>Gets a measure dimension by system keyword, compared without case; null when there is none.</summary>
        Task<MeasureDimension> GetMeasureDimensionBySystemKeywordAsync(string systemKeyword);

        /// <summary>Gets a measure weight by id; null for 0 or a missing one.</summary>
        Task<MeasureWeight> GetMeasureWeightByIdAsync(int measureWeightId);

        /// <summary>Gets a measure weight by system keyword, compared without case; null when there is none.</summary>
        Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword);
    }

    public class MeasureService : IMeasureService
    {
        protected readonly IRepository<MeasureDimension> _measureDimensionRepository;
        protected readonly IRepository<MeasureWeight> _measureWeightRepository;

        public MeasureService(IRepository<MeasureDimension> measureDimensionRepository, IRepository<MeasureWeight> measureWeightRepository)
        {
            _measureDimensionRepository = measureDimensionRepository;
            _measureWeightRepository = measureWeightRepository;
        }

        public virtual Task<MeasureDimension> GetMeasureDimensionByIdAsync(int measureDimensionId) =>
            _measureDimensionRepository.GetByIdAsync(measureDimensionId);

        public virtual async Task<MeasureDimension> GetMeasureDimensionBySystemKeywordAsync(string systemKeyword)
        {
            if (string.IsNullOrEmpty(systemKeyword))
                return null;

            var keyword = systemKeyword.ToLowerInvariant();
            return await _measureDimensionRepository.Table
                .Where(dimension => dimension.SystemKeyword.ToLower() == keyword)
                .OrderBy(dimension => dimension.Id)
                .FirstOrDefaultAsync();
        }

        public virtual Task<MeasureWeight> GetMeasureWeightByIdAsync(int measureWeightId) =>
            _measureWeightRepository.GetByIdAsync(measureWeightId);

        public virtual async Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword)
        {
            if (string.IsNullOrEmpty(systemKeyword))
                return null;

            var keyword = systemKeyword.ToLowerInvariant();
            return await _measureWeightRepository.Table
                .Where(weight => weight.SystemKeyword.ToLower() == keyword)
                .OrderBy(weight => weight.Id)
                .FirstOrDefaultAsync();
        }
    }

    #endregion
}
