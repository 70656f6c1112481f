/*
 * Runs AiClient against a one-shot local HttpListener and records what it received: method, raw
 * path, headers, content type and body. The tests then compare the recorded request and the parsed
 * result with what each protocol expects.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Cylenor.Tests;

public sealed class AiClientTests
{
    private sealed record Seen(string Method, string Path, System.Collections.Specialized.NameValueCollection Headers, string? ContentType, string Body);

    /// <summary>Answers one request on a free 127.0.0.1 port; the provider address points there.</summary>
    private static async Task<(T Result, Seen Request)> Serve<T>(int status, string reply, Func<Uri, Task<T>> call)
    {
        // A TcpListener on port 0 gets a free port from the system and is stopped at once, so the
        // HttpListener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var request = context.Request;
            string body = await new StreamReader(request.InputStream).ReadToEndAsync();
            context.Response.StatusCode = status;
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
            return new Seen(request.HttpMethod, request.RawUrl!, request.Headers, request.ContentType, body);
        });
        // The base "…/v1/" is passed through BaseUri, which trims the slash, so request paths
        // start with "/v1/".
        T result = await call(AiClient.BaseUri(prefix + "v1/"));
        return (result, await served);
    }

    private static AiProvider Provider(string protocol) => AiProvider.All.First(p => p.Protocol == Enum.Parse<ChatProtocol>(protocol));

    /// <summary>
    /// Each "name=value" pair is split on the first '=' only; an empty value asserts that the
    /// header was not sent.
    /// </summary>
    private static void AssertHeaders(string expected, Seen request)
    {
        foreach (var pair in expected.Split(';').Select(header => header.Split('=', 2)))
            Assert.Equal(pair[1].Length == 0 ? null : pair[1], request.Headers[pair[0]]);
    }

    /// <summary>
    /// Each row gives the protocol, the expected headers, the model list path, reply and names,
    /// then the chat path, the expected JSON body and a reply whose text is "So.". The Anthropic
    /// reply includes a thinking part that must be skipped, and the Gemini reply splits the text
    /// over two parts.
    /// </summary>
    [Theory]
    [InlineData("OpenAi", "Authorization=Bearer k", "/v1/models", """{"data":[{"id":"m1"},{"id":"m2"}]}""", "m1,m2",
        "/v1/chat/completions", """{"model":"m1","messages":[{"role":"user","content":"Hi"},{"role":"assistant","content":"Ja?"},{"role":"user","content":"Wie?"}]}""",
        """{"choices":[{"message":{"role":"assistant","content":"So."}}]}""")]
    [InlineData("Anthropic", "x-api-key=k;anthropic-version=2023-06-01;Authorization=", "/v1/models?limit=1000", """{"data":[{"id":"m1"}],"has_more":false}""", "m1",
        "/v1/messages", """{"model":"m1","max_tokens":4096,"messages":[{"role":"user","content":"Hi"},{"role":"assistant","content":"Ja?"},{"role":"user","content":"Wie?"}]}""",
        """{"content":[{"type":"thinking","thinking":"hm"},{"type":"text","text":"So."}]}""")]
    [InlineData("Gemini", "x-goog-api-key=k;Authorization=", "/v1/models?pageSize=1000", """{"models":[{"name":"models/m1"},{"name":"models/m2"}]}""", "m1,m2",
        "/v1/models/m1:generateContent", """{"contents":[{"role":"user","parts":[{"text":"Hi"}]},{"role":"model","parts":[{"text":"Ja?"}]},{"role":"user","parts":[{"text":"Wie?"}]}]}""",
        """{"candidates":[{"content":{"role":"model","parts":[{"text":"S"},{"text":"o."}]}}]}""")]
    [InlineData("Ollama", "Authorization=;x-api-key=", "/v1/api/tags", """{"models":[{"name":"m1"}]}""", "m1",
        "/v1/api/chat", """{"model":"m1","messages":[{"role":"user","content":"Hi"},{"role":"assistant","content":"Ja?"},{"role":"user","content":"Wie?"}],"stream":false}""",
        """{"message":{"role":"assistant","content":"So."}}""")]
    public async Task ListsModelsAndChatsAsEachApiExpects(string protocol, string headers, string listPath, string listReply, string names,
        string chatPath, string chatBody, string chatReply)
    {
        var provider = Provider(protocol);
        var (models, listRequest) = await Serve(200, listReply, uri => AiClient.ModelsAsync(provider, uri, "k", default));
        Assert.Equal(names, string.Join(",", models));
        Assert.Equal(("GET", listPath), (listRequest.Method, listRequest.Path));
        AssertHeaders(headers, listRequest);

        ChatTurn[] turns = [new("user", "Hi"), new("assistant", "Ja?"), new("user", "Wie?")];
        var (answer, chatRequest) = await Serve(200, chatReply, uri => AiClient.ChatAsync(provider, uri, "k", models[0], turns, default));
        Assert.Equal("So.", answer);
        Assert.Equal(("POST", chatPath), (chatRequest.Method, chatRequest.Path));
        Assert.StartsWith("application/json", chatRequest.ContentType);
        // Bodies are compared as JSON trees, so whitespace does not matter; the actual body is
        // shown if they differ.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(chatBody), JsonNode.Parse(chatRequest.Body)), chatRequest.Body);
        AssertHeaders(headers, chatRequest);
    }

    [Fact]
    public async Task EmptyKeySendsNoKeyHeader()
    {
        var (_, request) = await Serve(200, """{"data":[]}""", uri => AiClient.ModelsAsync(Provider("OpenAi"), uri, "", default));
        AssertHeaders("Authorization=", request);
    }

    [Theory]
    [InlineData(401, """{"error":{"message":"Falscher Schlüssel"}}""", "Die API meldet Fehler 401: Falscher Schlüssel")]
    [InlineData(404, """{"error":"model not found"}""", "Die API meldet Fehler 404: model not found")]
    [InlineData(502, "Bad Gateway", "Die API meldet Fehler 502: Bad Gateway")]
    [InlineData(200, """{"data":7}""", "Die Antwort der API hat ein unerwartetes Format.")]
    [InlineData(200, "<html>", "Die Antwort der API hat ein unerwartetes Format.")]
    public async Task FailuresReachTheStatusAsGermanText(int status, string reply, string message)
    {
        // Covers an object error, a string error, a plain-text error and two successful replies of
        // the wrong shape.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => Serve(status, reply, uri => AiClient.ModelsAsync(Provider("OpenAi"), uri, "k", default)));
        Assert.True(error is HttpRequestException or InvalidDataException);
        Assert.Equal(message, error.Message);
    }

    [Theory]
    [InlineData(" https://api.openai.com/v1/ ", "https://api.openai.com/v1")]
    [InlineData("HTTP://LOCALHOST:11434", "http://localhost:11434/")]
    public void BaseUriNormalizes(string text, string expected) => Assert.Equal(expected, AiClient.BaseUri(text).AbsoluteUri);

    [Theory]
    [InlineData("", "Die API-Basisadresse muss eine vollständige https://-Adresse sein.")]
    [InlineData("http://example.com/v1", "Unverschlüsseltes http:// ist nur für diesen Computer (localhost) erlaubt.")]
    [InlineData("https://example.com/v1?key=1", "Die API-Basisadresse darf keine Anmeldedaten, Abfrage oder Sprungmarke enthalten.")]
    public void BaseUriRefuses(string text, string message) =>
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => AiClient.BaseUri(text)).Message);
}
