using System.Collections.Generic;

namespace Obletia.App.Views;

/// <summary>The texts the views look up by key. Only English ships; a key with no text reads as
/// itself.</summary>
public static class Loc
{
    private static readonly Dictionary<string, string> English = new()
    {
        ["wait.status"] = "Waiting for the screen",
        ["wait.hint"] = "What you can do",
        ["wait.retry"] = "Try again",
        ["wait.retryWhat"] = "Ask for the picture again",
        ["wait.close"] = "Close",
        ["wait.end"] = "End this session",
    };

    public static string Get(string key) => English.TryGetValue(key, out var s) ? s : key;
}
