/*
 * Relays info and error notifications, each as a title and a message, to whatever handlers are
 * subscribed to the static events. Handlers run synchronously on the caller's thread; with no
 * subscribers a push does nothing.
 */
using System;
using NorbeRex.FiscalDriveModels;
using NorbeRex.MXIK;

namespace NorbeRex.Helpers;

public static class PushService
{
    public static event Action<string, string> NewInfoPush;
    
    public static void PushInfo(string title, string message)
    {
        NewInfoPush?.Invoke(title, message);
    }
    public static event Action<string, string> NewErrorPush;
    
    public static void PushError(string title, string message)
    {
        NewErrorPush?.Invoke(title, message);
    }
}
