/*
 * Declares whether a reported frame was transmitted or received.
 */
using System.Net.Sockets;

namespace Communications_tool;

public enum FrameDirection
{
    Transmit,
    Receive
}
