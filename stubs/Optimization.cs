// Stand-in for System.Web.Optimization (Microsoft.AspNet.Web.Optimization): only the switch that
// Application_Start sets. The admin's views link their few scripts and styles directly, with no bundles.
namespace System.Web.Optimization
{
    public static class BundleTable
    {
        public static bool EnableOptimizations { get; set; }
    }
}
