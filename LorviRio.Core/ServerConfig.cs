/*
 * Reads the server base URL from the LORVIRIO_SERVER environment variable and trims trailing
 * slashes, falling back to a fixed default.
 */
using System;

namespace LorviRio.Core;

public static class ServerConfig
{
    public static string BaseUrl =>
        Environment.GetEnvironmentVariable("LORVIRIO_SERVER")?.TrimEnd('/')
        ?? "https://api.example";

    public static string WsBaseUrl =>
        BaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? "wss://" + BaseUrl["https://".Length..]
            : "ws://" + BaseUrl["http://".Length..];
}
