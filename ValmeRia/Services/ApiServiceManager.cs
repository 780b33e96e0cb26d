/*
 * Declares two enums: one names the API services and the other names the routes a returning link
 * can take.
 */
namespace ValmeRia.Services
{
    public enum ApiServiceName
    {
        Search,
        Hitlist,
        Security,
        Headlines,
        Print
    }

    public enum ReturningLinkRoute
    {
        URL,
        FAVORITE,
        HOME,
        PACKAGE
    }
}
