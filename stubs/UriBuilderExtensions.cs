// Stand-in for the UriBuilder.Fluent package, which the package registry here does not serve:
// only the WithPathSegment extension that the library calls.
namespace System
{
    public static class UriBuilderExtensions
    {
        public static UriBuilder WithPathSegment(this UriBuilder builder, string segment)
        {
            builder.Path = builder.Path.TrimEnd('/') + "/" + segment;

            return builder;
        }
    }
}
