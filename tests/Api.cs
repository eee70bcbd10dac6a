using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace JALTENIA.AuthGateway.Tests;

/// <summary>
/// Calls of the gateway's HTTP routes that the tests share.
/// </summary>
public static class Api
{
    public static async Task<(int Status, JToken Body)> SendAsync(HttpClient client, HttpMethod method, string url, object body = null, string token = null)
    {
        var request = new HttpRequestMessage(method, url);
        // A string body is sent as it is (an empty one as a JSON request without a body).
        if (body != null)
            request.Content = new StringContent(body as string ?? Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        if (token != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return ((int)response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
    }

    public static Task<(int Status, JToken Body)> SignInAsync(HttpClient client, string serviceKey, string username, string password, bool anonymous = false)
    {
        return SendAsync(client, HttpMethod.Post, anonymous ? "/api/v1/Authentication/Anonymous" : "/api/v1/Authentication",
            new { serviceKey, username, password });
    }

    public static async Task<string> TokenAsync(HttpClient client, string serviceKey, string username, string password)
    {
        var (_, body) = await SignInAsync(client, serviceKey, username, password);
        return (string)body["token"];
    }
}
