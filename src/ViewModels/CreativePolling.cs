namespace Calnolin.Client.ViewModels;

/// <summary>Polling gate: polling runs while the creative module is open, or the chat
/// module inside a creation session, and stops everywhere else.</summary>
public static class CreativePolling
{
    public const string CreativeModule = "creative";
    public const string ChatModule = "chat";

    public static bool ShouldRun(string module, bool isCreativeChat) =>
        module == CreativeModule || (module == ChatModule && isCreativeChat);

    /// <summary>
    /// Stop wins outside a polling module or when signed out. Start only if not already polling;
    /// None leaves a running poll alone.
    /// </summary>
    public static CreativePollingAction Decide(string module, bool isCreativeChat, bool signedIn, bool polling)
    {
        if (!ShouldRun(module, isCreativeChat) || !signedIn) return CreativePollingAction.Stop;
        if (!polling) return CreativePollingAction.Start;
        return CreativePollingAction.None;
    }
}
