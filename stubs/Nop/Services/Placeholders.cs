// Stand-in for nopCommerce (the host): namespaces that the plugin imports and takes no type from.

namespace Nop.Services.Attributes
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Nop.Services.Payments
{
    internal static class NamespacePlaceholder
    {
    }
}
