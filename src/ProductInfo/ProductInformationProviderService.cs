/*
 * A service with ServiceBase's start and stop and nothing more.
 */
using Nokia.CareSuite.Framework.Service;

namespace Nokia.CareSuite.ServiceToolFramework.ProductInfo
{
    public sealed class ProductInformationProviderService : ServiceBase
    {
    }
}
