// Stand-in for ExitGames.Client.Photon (Photon's client library): the property table, a received event and the send options.
using System.Collections.Generic;

namespace ExitGames.Client.Photon;

/// <summary>Custom properties of rooms and players; a key that is not there reads as null.</summary>
public class Hashtable : Dictionary<object, object>
{
    public new object this[object key]
    {
        get => TryGetValue(key, out object value) ? value : null;
        set => base[key] = value;
    }
}

/// <summary>An event as the client receives it.</summary>
public class EventData
{
    public byte Code;
    /// <summary>The content the sender gave RaiseEvent.</summary>
    public object CustomData;
    /// <summary>Actor number of the sender.</summary>
    public int Sender;
}

public struct SendOptions
{
    public static readonly SendOptions SendReliable = new() { Reliability = true };

    public bool Reliability;
}
