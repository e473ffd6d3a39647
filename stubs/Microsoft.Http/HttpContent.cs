// Stand-in for the HTTP client library's HttpContent: the generator only names this type, as the
// type of the generated `content` parameter.
namespace Microsoft.Http
{
    public class HttpContent
    {
    }
}
