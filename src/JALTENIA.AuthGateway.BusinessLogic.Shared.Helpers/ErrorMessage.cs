/*
 * Holds an error's code, level and description for serialized responses, plus a status code and
 * redirect URL that Newtonsoft.Json leaves out when serializing.
 */
using Newtonsoft.Json;

namespace JALTENIA.AuthGateway.BusinessLogic.Shared.Helpers;

public class ErrorMessage
{
    public string? Code              { get; set; }
    public int    Level             { get; set; }
    public string? Description       { get; set; }

    [JsonIgnore]
    public int    StatusCode         { get; set; }
    [JsonIgnore]
    public string? RedirectToUrl     { get; set; }

    public ErrorMessage()
    {
    }
}
