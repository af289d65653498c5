/*
 * Adapter contract: a single Initialize call that receives a FlareSDKAdapterContainer.
 */
namespace Lanralio.Adapters
{
    public interface IFlareSDKAdapter
    {
        void Initialize(FlareSDKAdapterContainer container);
    }
}
