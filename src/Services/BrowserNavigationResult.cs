/*
 * Carries the URL, title, and browser and tab ids of a navigation.
 */
using System.Net.Http;
using System.Text.Json;

namespace Calnolin.Client.Services;

public sealed record BrowserNavigationResult(
    string Url,
    string Title,
    long BrowserId,
    long TabId);
