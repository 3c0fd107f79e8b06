// Stand-in for Wwise's AkSoundEngine. There is no sound device here: it keeps the events
// playing on each object, gives each start a playing id and ends them on a matching Stop_ event,
// StopPlayingID or StopAll. An object a sound is posted on gets an emitter (AkGameObj).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class AkSoundEngine
{
    private static uint lastPlayingId;
    private static readonly Dictionary<uint, string> names = new Dictionary<uint, string>();
    // Playing id to the event and the object it plays on.
    private static readonly Dictionary<uint, KeyValuePair<string, GameObject>> playing = new Dictionary<uint, KeyValuePair<string, GameObject>>();

    // Wwise's ids are the 32-bit FNV-1 hash of the lower-case name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint GetIDFromString(string in_pszString)
    {
        uint hash = 2166136261;
        foreach (char c in in_pszString.ToLowerInvariant()) hash = (hash * 16777619) ^ (byte)c;
        names[hash] = in_pszString;
        return hash;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID) => Start(in_pszEventName, in_gameObjectID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint PostEvent(uint in_eventID, GameObject in_gameObjectID) =>
        Start(names.TryGetValue(in_eventID, out var name) ? name : in_eventID.ToString(), in_gameObjectID);

    private static uint Start(string in_pszEventName, GameObject in_gameObjectID)
    {
        var id = ++lastPlayingId;
        if (in_gameObjectID && !in_gameObjectID.GetComponent<AkGameObj>()) in_gameObjectID.AddComponent<AkGameObj>();
        if (in_pszEventName.StartsWith("Play_")) playing[id] = new KeyValuePair<string, GameObject>(in_pszEventName, in_gameObjectID);
        else if (in_pszEventName.StartsWith("Stop_"))
            foreach (var stopped in playing.Where(p => p.Value.Key == "Play_" + in_pszEventName.Substring(5) && p.Value.Value == in_gameObjectID).ToList())
                playing.Remove(stopped.Key);
        return id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration) => playing.Remove(in_playingID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StopAll() => playing.Clear();

    public static bool IsPlaying(uint in_playingID) => playing.ContainsKey(in_playingID);
}
