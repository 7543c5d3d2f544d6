using Calnolin.Client.Services;
using Xunit;

namespace Calnolin.Client.Tests;

public class EndpointPolicyTests
{
    [Theory]
    [InlineData("https://api.example.com/api/v1", true)]
    [InlineData("http://127.0.0.1:5080/api/v1", true)]
    [InlineData("http://localhost:5080/", true)]
    [InlineData("http://[::1]:5080/", true)]
    [InlineData("http://192.168.1.20:5080/", false)]
    [InlineData("http://api.example.com/", false)]
    public void PlainHttpOnlyToLoopback(string url, bool allowed)
    {
        Assert.Equal(allowed, EndpointPolicy.Allows(new Uri(url), "https", "http"));
    }
}
