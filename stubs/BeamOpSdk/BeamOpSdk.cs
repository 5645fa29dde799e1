// Stand-in for the native BeamOp receiver SDK, which can't be had here. It is not the SDK: it
// keeps each client's state (stream started, muted, login code) and answers every call through
// the listener, as a receiver does. No sender device exists here, so connections, streams and
// frames are never raised by it; they reach the wrapper only through its Callon entries.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

public class BOP
{
    public enum _StreamType
    {
        eStreamType_In,
        eStreamType_Out
    }

    public enum _VideoCodec
    {
        eVideoCodec_H264
    }
}

/// <summary>
/// The callbacks that the server raises; BOPServerListener holds a GCHandle to one.
/// </summary>
public interface IBOPServerListener
{
    int OnStreamStarted(uint clientID, uint streamID, BOP._StreamType type);
    int OnStreamStopped(uint clientID, uint streamID);
    int OnStreamMuted(uint clientID);
    int OnStreamUnmuted(uint clientID);
    int OnConnectionDisconnected(string json);
    void OnEncrypt(string text, int result);
    void OnDecrypt(string text, int result);
}

/// <summary>
/// A stream raises nothing by itself here: frames come only from a sender.
/// </summary>
public interface IBOPStreamListener
{
}

public struct BOPServerListener
{
    public IntPtr Listener;
}

public struct BOPStreamListener
{
    public IntPtr Listener;
}

public unsafe struct BOServer
{
    public BOPServerListener* Listener;
    public IntPtr Clients;
}

public unsafe struct BOStream
{
    public BOPStreamListener* Listener;
    public uint ClientID;
    public uint StreamID;
}

public static unsafe class NativeMethods
{
    class ClientState
    {
        public bool Started;
        public bool Muted;
        public string LoginCode;
    }

    /// <summary>
    /// The stream that CreateStream opened for each client, reported with its start and stop.
    /// </summary>
    static readonly Dictionary<uint, uint> streams = new Dictionary<uint, uint>();

    public static BOServer* CreateServer(BOPServerListener* listener)
    {
        var server = (BOServer*)NativeMemory.AllocZeroed((nuint)sizeof(BOServer));
        server->Listener = listener;
        server->Clients = GCHandle.ToIntPtr(GCHandle.Alloc(new Dictionary<uint, ClientState>()));
        return server;
    }

    public static void ReleaseServer(BOServer* server)
    {
        if (server == null) return;
        GCHandle.FromIntPtr(server->Clients).Free();
        NativeMemory.Free(server);
    }

    public static BOStream* CreateStream(BOPStreamListener* listener, uint clientID, uint streamID)
    {
        var stream = (BOStream*)NativeMemory.AllocZeroed((nuint)sizeof(BOStream));
        stream->Listener = listener;
        stream->ClientID = clientID;
        stream->StreamID = streamID;
        lock (streams) streams[clientID] = streamID;
        return stream;
    }

    public static void ReleaseStream(BOStream* stream)
    {
        if (stream == null) return;
        lock (streams)
        {
            if (streams.TryGetValue(stream->ClientID, out var streamID) && streamID == stream->StreamID)
                streams.Remove(stream->ClientID);
        }
        NativeMemory.Free(stream);
    }

    public static void StartStream(BOServer* server, uint clientID)
    {
        if (server == null) return;
        Client(server, clientID).Started = true;
        Listener(server).OnStreamStarted(clientID, StreamOf(clientID), BOP._StreamType.eStreamType_In);
    }

    public static void StopStream(BOServer* server, uint clientID)
    {
        if (server == null) return;
        Client(server, clientID).Started = false;
        Listener(server).OnStreamStopped(clientID, StreamOf(clientID));
    }

    public static void MuteStream(BOServer* server, uint clientID)
    {
        if (server == null) return;
        Client(server, clientID).Muted = true;
        Listener(server).OnStreamMuted(clientID);
    }

    public static void UnmuteStream(BOServer* server, uint clientID)
    {
        if (server == null) return;
        Client(server, clientID).Muted = false;
        Listener(server).OnStreamUnmuted(clientID);
    }

    public static void Disconnect(BOServer* server, uint clientID)
    {
        if (server == null) return;
        Clients(server).Remove(clientID);
        Listener(server).OnConnectionDisconnected("{\"ClientID\":" + clientID + "}");
    }

    /// <summary>
    /// The code is kept for its client; a sender would check it.
    /// </summary>
    public static void SetLoginCode(BOServer* server, uint clientID, string code)
    {
        if (server == null) return;
        Client(server, clientID).LoginCode = code;
    }

    /// <summary>
    /// A plain reversible transform: the text's UTF-8 bytes in Base64.
    /// </summary>
    public static void Encrypt(BOServer* server, string text)
    {
        if (server == null) return;
        Listener(server).OnEncrypt(Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? "")), 0);
    }

    /// <summary>
    /// A text that is not in Encrypt's form decrypts to an empty text with a failure result.
    /// </summary>
    public static void Decrypt(BOServer* server, string text)
    {
        if (server == null) return;
        string plain;
        try
        {
            plain = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(text ?? ""));
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException)
        {
            plain = null;
        }
        Listener(server).OnDecrypt(plain ?? "", string.IsNullOrEmpty(plain) ? -1 : 0);
    }

    static IBOPServerListener Listener(BOServer* server)
    {
        return (IBOPServerListener)GCHandle.FromIntPtr(server->Listener->Listener).Target;
    }

    static Dictionary<uint, ClientState> Clients(BOServer* server)
    {
        return (Dictionary<uint, ClientState>)GCHandle.FromIntPtr(server->Clients).Target;
    }

    static ClientState Client(BOServer* server, uint clientID)
    {
        var clients = Clients(server);
        if (!clients.TryGetValue(clientID, out var client))
            clients[clientID] = client = new ClientState();
        return client;
    }

    static uint StreamOf(uint clientID)
    {
        lock (streams) return streams.TryGetValue(clientID, out var streamID) ? streamID : 0;
    }
}
