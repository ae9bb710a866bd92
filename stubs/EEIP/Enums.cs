/*
 * Stand-in for the EEIP package, which no registry reachable here serves. RobotEipClient does its own
 * EtherNet/IP work and takes only these enums from it; their numbers are packed into the CIP
 * connection parameters.
 */
namespace Sres.Net.EEIP
{
    public enum ConnectionType : byte { Null = 0, Multicast = 1, Point_to_Point = 2 }

    public enum Priority : byte { Low = 0, High = 1, Scheduled = 2, Urgent = 3 }

    public enum RealTimeFormat : byte { Modeless = 0, ZeroLength = 1, Heartbeat = 2, Header32Bit = 3 }
}
