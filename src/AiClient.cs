/*
 * Checks and normalizes a chat API base address, then lists models or sends a chat history for one
 * of four wire formats chosen by provider.Protocol. ModelsAsync and ChatAsync pick a relative path
 * and a request body for the protocol and pass them to SendAsync. SendAsync adds the key header,
 * sends the request, and parses the reply into a JsonDocument. The caller reads that document
 * inside Read, so a reply with the wrong shape becomes one InvalidDataException. A transport
 * failure or an error status surfaces as an HttpRequestException with a German message.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Cylenor;

/// <summary>
/// One history entry; only a Role of exactly "user" counts as the user's, and every other role is
/// sent as the model's.
/// </summary>
internal sealed record ChatTurn(string Role, string Content);

/// <summary>
/// Lists the models of a chat API and sends a whole chat history to one of them. Requests go
/// through PrivacyHttp.SecureClient: no proxy, no cookies, no automatic redirects.
/// </summary>
internal static class AiClient
{
    /// <summary>
    /// Normalizes the API base address: trimmed, absolute https (plain http only for this computer),
    /// no user info, query or fragment, and no trailing slash on the path, so the same endpoint
    /// always yields the same AbsoluteUri.
    /// </summary>
    internal static Uri BaseUri(string text)
    {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
            throw new InvalidDataException("Die API-Basisadresse muss eine vollständige https://-Adresse sein.");
        if (uri.Scheme == "http" && !uri.IsLoopback)
            throw new InvalidDataException("Unverschlüsseltes http:// ist nur für diesen Computer (localhost) erlaubt.");
        if (uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidDataException("Die API-Basisadresse darf keine Anmeldedaten, Abfrage oder Sprungmarke enthalten.");
        return new Uri(uri.GetLeftPart(UriPartial.Path).TrimEnd('/'));
    }

    internal static async Task<IReadOnlyList<string>> ModelsAsync(AiProvider provider, Uri endpoint, string apiKey, CancellationToken token)
    {
        // The tuple gives the relative path, the JSON array that holds the models, and the
        // property inside each entry that holds its name; any protocol not named falls to the
        // "api/tags" shape.
        var (path, list, field) = provider.Protocol switch
        {
            ChatProtocol.OpenAi => ("models", "data", "id"),
            ChatProtocol.Anthropic => ("models?limit=1000", "data", "id"),
            ChatProtocol.Gemini => ("models?pageSize=1000", "models", "name"),
            _ => ("api/tags", "models", "name")
        };
        using var reply = await SendAsync(provider.Protocol, endpoint, path, apiKey, null, token).ConfigureAwait(false);
        // Gemini names read "models/<id>"; the chat path adds that prefix itself.
        return Read(() => reply.RootElement.GetProperty(list).EnumerateArray()
            .Select(model => model.GetProperty(field).GetString()!)
            .Select(name => provider.Protocol == ChatProtocol.Gemini && name.StartsWith("models/", StringComparison.Ordinal) ? name[7..] : name)
            .ToList());
    }

    /// <summary>
    /// Sends the whole history; turns with a role other than "user" are the model's (Gemini calls it "model").
    /// </summary>
    internal static async Task<string> ChatAsync(AiProvider provider, Uri endpoint, string apiKey, string model,
        IReadOnlyList<ChatTurn> turns, CancellationToken token)
    {
        // This projection is only enumerated when SendAsync serializes the body; Gemini builds its
        // own contents from turns instead.
        var messages = turns.Select(turn => new { role = turn.Role, content = turn.Content });
        var (path, body) = provider.Protocol switch
        {
            ChatProtocol.OpenAi => ("chat/completions", (object)new { model, messages }),
            ChatProtocol.Anthropic => ("messages", new { model, max_tokens = 4096, messages }),
            ChatProtocol.Gemini => ($"models/{Uri.EscapeDataString(model)}:generateContent", new
            {
                contents = turns.Select(turn => new { role = turn.Role == "user" ? "user" : "model", parts = new[] { new { text = turn.Content } } })
            }),
            _ => ("api/chat", new { model, messages, stream = false })
        };
        using var reply = await SendAsync(provider.Protocol, endpoint, path, apiKey, body, token).ConfigureAwait(false);
        var root = reply.RootElement;
        // A missing property throws KeyNotFoundException, and First() on an empty choices or
        // candidates array throws InvalidOperationException; Read turns both into
        // InvalidDataException.
        return Read(() => provider.Protocol switch
        {
            ChatProtocol.OpenAi => root.GetProperty("choices").EnumerateArray().First().GetProperty("message").GetProperty("content").GetString() ?? "",
            ChatProtocol.Anthropic => string.Concat(root.GetProperty("content").EnumerateArray()
                .Where(part => part.GetProperty("type").GetString() == "text").Select(part => part.GetProperty("text").GetString())),
            ChatProtocol.Gemini => string.Concat(root.GetProperty("candidates").EnumerateArray().First().GetProperty("content").GetProperty("parts")
                .EnumerateArray().Select(part => part.TryGetProperty("text", out var text) ? text.GetString() : "")),
            _ => root.GetProperty("message").GetProperty("content").GetString() ?? ""
        });
    }

    private static async Task<JsonDocument> SendAsync(ChatProtocol protocol, Uri endpoint, string path, string apiKey, object? body, CancellationToken token)
    {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, endpoint.AbsoluteUri.TrimEnd('/') + "/" + path);
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        // An empty key sends no key header (a local server may need none).
        if (apiKey.Length > 0)
        {
            // Any protocol not matched here gets no key header, even when a key is given.
            if (protocol == ChatProtocol.OpenAi) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            else if (protocol == ChatProtocol.Anthropic) request.Headers.Add("x-api-key", apiKey);
            else if (protocol == ChatProtocol.Gemini) request.Headers.Add("x-goog-api-key", apiKey);
        }
        // Anthropic gets this header on every request, with or without a key.
        if (protocol == ChatProtocol.Anthropic) request.Headers.Add("anthropic-version", "2023-06-01");
        HttpResponseMessage response;
        try
        {
            response = await PrivacyHttp.SecureClient.SendAsync(request, token).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            // Rewrapped with a German prefix while the inner exception is kept for details.
            throw new HttpRequestException("Die API-Adresse ist nicht erreichbar: " + exception.Message, exception);
        }
        using (response)
        {
            // The body is read before the status check so that an error reply can show the API's
            // own message.
            string text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Die API meldet Fehler {(int)response.StatusCode}: {ErrorText(text)}", null, response.StatusCode);
            return Read(() => JsonDocument.Parse(text));
        }
    }

    /// <summary>The API's own error message ("error": {"message"} or "error": "…"), else the start of the body.</summary>
    private static string ErrorText(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var error = document.RootElement.GetProperty("error");
            // "error" may be a string or an object with "message"; GetProperty on a string value
            // throws InvalidOperationException, which the catch below handles.
            return (error.ValueKind == JsonValueKind.String ? error : error.GetProperty("message")).GetString()!;
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Falls back to the raw body cut to 200 characters, so "Bad Gateway" is shown as it
            // is.
            return text.Length > 200 ? text[..200] : text;
        }
    }

    /// <summary>
    /// Runs a JSON read and turns the three exception types that a wrong reply shape causes into
    /// one InvalidDataException; any other exception passes through unchanged.
    /// </summary>
    private static T Read<T>(Func<T> read)
    {
        try
        {
            return read();
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new InvalidDataException("Die Antwort der API hat ein unerwartetes Format.", exception);
        }
    }
}
