namespace Elbevo.Core.Networking;

/// <summary>
/// The first byte of every message, read by NetBufferReader.GetMessageType.
/// </summary>
public enum MessageType : byte
{
    Reconcile,
    Replicate
}
