/*
 * Unit tests for shared helpers: API version compatibility, route building for API methods, and
 * URL-safe Base64 encoding.
 */
using Shared;
using Xunit;

public class SharedTests
{
    [Fact]
    public void VersionsAgreeOnMajorAndMinorOnly()
    {
        // Only major and minor are compared: 0.8.1 matches the current version while 0.9.x and
        // 1.8.x don't; null and a two-part version fail too.
        Assert.True(ApiVersionModule.isVersionCompatible("0.8.1", ApiVersionModule.API_VERSION));
        Assert.False(ApiVersionModule.isVersionCompatible("0.9.4124", ApiVersionModule.API_VERSION));
        Assert.False(ApiVersionModule.isVersionCompatible("1.8.4124", ApiVersionModule.API_VERSION));
        Assert.False(ApiVersionModule.isVersionCompatible(null, ApiVersionModule.API_VERSION));
        Assert.False(ApiVersionModule.isVersionCompatible("0.8", "0.8.1"));
    }

    [Fact]
    public void RoutesPutDefaultApiMethodsAtTheRoot()
    {
        Assert.Equal("/api/login", Route.builder("IDefaultApi", "login"));
        Assert.Equal("/api/Files/List", Route.builder("Files", "List"));
    }

    [Fact]
    public void URIBase64RoundTripsAndRejectsControlText()
    {
        // 0xfb 0xff 0xfe split into the 6-bit groups 62, 63, 63, 62, which are "+" and "/" in
        // standard Base64, so the URL-safe text must avoid both.
        var bytes = new byte[] { 0xfb, 0xff, 0xfe, 1, 2 };
        var text = Security.ToURIBase64(bytes);
        Assert.DoesNotContain('+', text);
        Assert.DoesNotContain('/', text);
        Assert.Equal(bytes, Security.FromURIBase64(text).Value);
        // Text that isn't valid URL-safe Base64 gives None, seen here as null.
        Assert.Null(Security.FromURIBase64("!{\"Case\":1}"));
    }
}
