using Cylenor;

namespace Cylenor.Tests;

public class PerformancePreloadingTests
{
    [Theory]
    [InlineData("https://news.example.org/2024/05/artikel.html", true)]
    [InlineData("http://localhost:8080/seite", true)]
    [InlineData("https://93.184.216.34/artikel", true)]
    [InlineData("https://user:secret@news.example.org/artikel", false)]
    [InlineData("https://shop.example.org/logout?token=abc", false)]
    [InlineData("file:///C:/Users/test/notes.html", false)]
    [InlineData("http://192.168.1.1/admin", false)]
    [InlineData("http://10.0.0.5/", false)]
    [InlineData("http://172.20.1.1/", false)]
    [InlineData("http://169.254.169.254/latest/meta-data", false)]
    [InlineData("http://[fe80::1]/", false)]
    [InlineData("http://[fd00::1]/", false)]
    [InlineData("http://router/", false)]
    [InlineData("http://drucker.local/", false)]
    public void OnlyPlainPublicOrLoopbackWebPagesArePreloaded(string address, bool allowed)
        => Assert.Equal(allowed, PerformancePreloading.IsPublicReadingAddress(new Uri(address)));
}
