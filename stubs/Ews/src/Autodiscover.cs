// Stand-in for the EWS Managed API, for local runs and tests; not the real library. The callers
// import Microsoft.Exchange.WebServices.Autodiscover without using any of its types, so the
// namespace only has to exist: this one empty type makes it.

namespace Microsoft.Exchange.WebServices.Autodiscover
{
    /// <summary>Placeholder; autodiscovery is not part of the stand-in.</summary>
    public static class AutodiscoverService
    {
    }
}
