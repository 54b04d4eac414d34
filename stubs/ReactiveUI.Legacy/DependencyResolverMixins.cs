/*
 * Stand-in for GetService on Locator.CurrentMutable of older Splat: Splat 15 has GetService only
 * on the read-only resolver, so these resolve through the same resolver when it is one, and
 * through Locator.Current otherwise.
 */
namespace Splat
{
    public static class MutableDependencyResolverMixins
    {
        public static T GetService<T>(this IMutableDependencyResolver resolver, string contract = null)
        {
            var reader = resolver as IReadonlyDependencyResolver ?? Locator.Current;
            var service = reader.GetService(typeof(T), contract);
            return service == null ? default : (T)service;
        }

        public static T GetService<T>(this IDependencyResolver resolver, string contract = null)
        {
            var service = resolver.GetService(typeof(T), contract);
            return service == null ? default : (T)service;
        }
    }
}
