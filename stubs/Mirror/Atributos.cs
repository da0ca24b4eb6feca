// Stand-in for Mirror's attributes, channels and small enums: with no weaver, [Command]/[ClientRpc]/[TargetRpc] methods run as direct calls.
using System;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SyncVarAttribute : Attribute { public string hook; }
    /// <summary>
    /// Only the channel is kept; Mirror's Command attribute also has requiresAuthority, which this
    /// stub lacks.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)] public sealed class CommandAttribute : Attribute { public int channel = Channels.Reliable; }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ClientRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class TargetRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ServerAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ServerCallbackAttribute : Attribute { }

    public static class Channels { public const int Reliable = 0; public const int Unreliable = 1; }
    public enum SyncDirection { ServerToClient, ClientToServer }
    public enum CoordinateSpace { Local, World }
    public enum RemovePlayerOptions { KeepActive, Unspawn, Destroy }
    public enum TransportError { DnsResolve, Refused, Timeout, Congestion, InvalidReceive, InvalidSend, ConnectionClosed, Unexpected }
    public enum HeadlessStartOptions { DoNothing, AutoStartServer, AutoStartClient }

    /// <summary>Marks a struct as a network message (RegisterHandler/Send).</summary>
    public interface NetworkMessage { }
}
