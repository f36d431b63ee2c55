using System.Text.Json;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;

/// <summary>
/// Builds a normalized <see cref="Address"/> from the relaxed Wix <c>Address</c>-style JSON object,
/// resolving country/state ids through the nopCommerce directory services.
/// </summary>
public class AddressHelper
{
    /// <summary>CountryService.</summary>
    protected readonly ICountryService _countryService;

    /// <summary>StateProvinceService.</summary>
    protected readonly IStateProvinceService _stateProvinceService;

    private readonly Dictionary<string, Country> _countryCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, IList<StateProvince>> _stateCache = new();

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    /// <param name="countryService">CountryService.</param>
    /// <param name="stateProvinceService">StateProvinceService.</param>
    public AddressHelper(ICountryService countryService, IStateProvinceService stateProvinceService)
    {
        _countryService = countryService;
        _stateProvinceService = stateProvinceService;
    }

    /// <summary>
    /// Resolves a country by its two-letter ISO code, caching the result.
    /// </summary>
    /// <param name="code">Two-letter country code.</param>
    /// <returns>Task whose result is the country; null if not found.</returns>
    public virtual async Task<Country> GetCountryAsync(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        { 
            return null; 
        }
            
        code = code.Trim();

        if (_countryCache.TryGetValue(code, out var cached))
        {
            return cached;
        }

        var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(code);
        _countryCache[code] = country;

        return country;
    }

    /// <summary>
    /// Matches a state inside a country by its ISO abbreviation (Wix sends <c>CA</c> or <c>US-CA</c>)
    /// or by name; returns null when no country or no match is found.
    /// </summary>
    /// <param name="countryId">Normalized country ID.</param>
    /// <param name="code">State abbreviation.</param>
    /// <param name="name">State name.</param>
    /// <returns>Task whose result is the state; null if not found.</returns>
    public virtual async Task<StateProvince> GetStateAsync(int countryId, string code, string name)
    {
        if (countryId == 0 || (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(name)))
        { 
            return null; 
        }

        if (!_stateCache.TryGetValue(countryId, out var states))
        {
            states = await _stateProvinceService.GetStateProvincesByCountryIdAsync(countryId, 0, true);
            _stateCache[countryId] = states;
        }

        var abbreviation = code?.Trim();

        if (!string.IsNullOrEmpty(abbreviation) && abbreviation.Contains('-'))
        {
            abbreviation = abbreviation[(abbreviation.LastIndexOf('-') + 1)..];
        }
            

        return states.FirstOrDefault(state => 
                   !string.IsNullOrEmpty(abbreviation) && 
                    string.Equals(state.Abbreviation, abbreviation, StringComparison.OrdinalIgnoreCase)) ??
               states.FirstOrDefault(state => 
                   !string.IsNullOrWhiteSpace(name) && 
                    string.Equals(state.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Picks the first non-empty of <c>addressLine</c>/<c>addressLine1</c>, else joins
    /// <c>streetName</c>+<c>streetNumber</c>, else the first line of a multi-line <c>addressLine</c>.
    /// </summary>
    /// <param name="address">Address, as a JSON element.</param>
    /// <returns>Address line, as a string.</returns>
    public static string GetAddressLine(JsonElement address)
    {
        var line = WixJson.Str(address, "addressLine") ?? WixJson.Str(address, "addressLine1");

        if (!string.IsNullOrWhiteSpace(line))
        {
            return line.Trim();
        }

        var joined = string.Join(
            " ", 
            new[] 
            { 
                WixJson.Str(address, "streetName"), 
                WixJson.Str(address, "streetNumber") 
            }.Where(part => !string.IsNullOrWhiteSpace(part)));

        if (!string.IsNullOrWhiteSpace(joined))
        {
            return joined.Trim();
        }

        var multiline = WixJson.Str(address, "address_1");

        return multiline?.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?.Trim();
    }

    /// <summary>
    /// Builds a normalized <see cref="Address"/> from a Wix <c>Address</c> JSON object,
    /// splitting <c>fallbackName</c> when the first/last names are missing.
    /// </summary>
    /// <param name="address">Address, as a JSON element.</param>
    /// <param name="contact">ContactDetails, as a JSON element (nullable).</param>
    /// <param name="email">Email, or null.</param>
    /// <param name="fallbackName">Name used when the contact carries no explicit first/last name.</param>
    /// <param name="warn">Optional per-country-miss warning callback.</param>
    /// <returns>Task whose result is the normalized address.</returns>
    public virtual async Task<Address> BuildAsync(JsonElement address, JsonElement? contact, 
        string email, string fallbackName, Func<string, string, Task> warn)
    {
        var countryCode = WixJson.Str(address, "countryCode") ?? WixJson.Str(address, "country");
        var country = await GetCountryAsync(countryCode);
        if (country == null && !string.IsNullOrEmpty(countryCode) && warn != null)
        { 
            await warn("country: " + countryCode, "Wix country '" + countryCode + 
                "' not found for address; country left blank."); 
        }

        var state = country == null ? null : await GetStateAsync(country.Id,
            WixJson.Str(address, "subdivision"), WixJson.Str(address, "subdivisionFullname") 
                ?? WixJson.Str(address, "state"));

        var c = contact ?? default;
        var first = WixJson.Str(c, "firstName") ?? WixJson.Str(c, "name");
        var last = WixJson.Str(c, "lastName") ?? WixJson.Str(c, "surname");
        
        if (string.IsNullOrWhiteSpace(first) && string.IsNullOrWhiteSpace(last))
        {
            (first, last) = NameHelper.Split(fallbackName);
        }

        var line2 = WixJson.Str(address, "addressLine2") ?? WixJson.Str(address, "address_2");

        return new Address
        {
            FirstName = CommonHelper.EnsureMaximumLength(NameHelper.OrDash(HtmlHelper.SingleLine(first)), 1000),
            LastName = CommonHelper.EnsureMaximumLength(NameHelper.OrDash(HtmlHelper.SingleLine(last)), 1000),
            Email = email,
            Company = CommonHelper.EnsureMaximumLength(WixJson.Str(c, "company"), 1000),
            CountryId = country?.Id,
            StateProvinceId = state?.Id,
            County = null,
            City = CommonHelper.EnsureMaximumLength(WixJson.Str(address, "city"), 1000),
            Address1 = CommonHelper.EnsureMaximumLength(GetAddressLine(address), 1000),
            Address2 = CommonHelper.EnsureMaximumLength(line2, 1000),
            ZipPostalCode = CommonHelper.EnsureMaximumLength(WixJson.Str(address, "postalCode") ?? WixJson.Str(address, "zipCode"), 1000),
            PhoneNumber = CommonHelper.EnsureMaximumLength(WixJson.Str(c, "phone") ?? WixJson.Str(address, "phone"), 1000),
            FaxNumber = null,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Case- and whitespace-insensitive comparison making re-imports idempotent by address content.
    /// </summary>
    /// <param name="first">First address.</param>
    /// <param name="second">Second address.</param>
    /// <returns>True if the addresses are the same; false otherwise.</returns>
    public static bool AddressesEqual(Address first, Address second)
    {
        static bool same(string a, string b) => string.Equals(a?.Trim() ?? string.Empty, 
            b?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase);

        return first != null && second != null && same(first.FirstName, second.FirstName) && 
            same(first.LastName, second.LastName) && same(first.Company, second.Company) 
            && same(first.Address1, second.Address1) && same(first.Address2, second.Address2) 
            && same(first.City, second.City) && same(first.ZipPostalCode, second.ZipPostalCode) 
            && same(first.PhoneNumber, second.PhoneNumber) && first.CountryId == second.CountryId 
            && first.StateProvinceId == second.StateProvinceId;
    }
}
