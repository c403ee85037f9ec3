/*
 * Adds a helper that reads a player record's network client id as an int.
 */
using UnityEngine;

public static class ExtensionMethods
{
    public static int GetClientIdByData(this PlayerNetworkData data)
    {
        // The cast narrows the ulong, so ids above int.MaxValue wrap.
        return (int)data.clientId;
    }
}
