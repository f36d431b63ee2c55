using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using System.Net.Http;


namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix
{
    /// <summary>
    /// Describes a single Wix endpoint.
    /// </summary>
    /// <param name="Name">Endpoint name.</param>
    /// <param name="Method">HTTP method.</param>
    /// <param name="Path">Path of the endpoint.</param>
    /// <param name="ItemsProperty">
    /// Name of the JSON property on the response body that holds the items.
    /// </param>
    /// <param name="Paging">How the endpoint paginates.</param>
    /// <param name="PagingContainer">
    /// JSON property that holds the paging metadata.
    /// </param>
    /// <param name="MaxLimit">Page size to use.</param>
    /// <param name="Requirement">When the endpoint is required.</param>
    public sealed record WixEndpoint(
        string Name,
        HttpMethod Method,
        string Path,
        string ItemsProperty,
        WixPaging Paging,
        string PagingContainer,
        int MaxLimit,
        StepRequirement Requirement);
}
