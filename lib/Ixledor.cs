/*
 * Compile-time constants: BuildVersion holds the product tag, and Props repeats it beside build
 * flags and strings.
 */
namespace Ixledor
{
    public static class BuildVersion
    {
        public const string ProductTag = "Ixledor";
    }
}

namespace Ixledor.BuildProps
{
    public static class Props
    {
        /// <summary>
        /// Bound to BuildVersion's constant, so the two tags cannot differ.
        /// </summary>
        public const string ProductTag = Ixledor.BuildVersion.ProductTag;
        public const bool beta = false;
        public const string FullVersionStr = "1.0.0";
        public const string webSub = "support";
        public const string baseUrl = "ixledor.invalid";
    }
}
