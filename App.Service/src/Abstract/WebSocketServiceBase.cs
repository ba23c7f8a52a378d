/*
 * Base for WebSocket services: holds an optional HttpContext for derived classes and provides JSON
 * helpers that read property names case-insensitively and write them in camelCase.
 */
using Microsoft.AspNetCore.Http;
using System.Text.Json;

namespace App.Service.Abstract;

public class WebSocketServiceBase
{
    protected HttpContext? HttpContext { get; set; }
    private int? CachedCurrentUserId { get; set; }
    private readonly JsonSerializerOptions _options = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    protected string Serialize<T>(T data) => JsonSerializer.Serialize(data, _options);
    protected T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, _options);
}
