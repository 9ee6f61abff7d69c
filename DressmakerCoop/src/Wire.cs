/*
 * Defines a contract for a link that sends and receives byte buffers, and two serializable float
 * structs with four and three components, each field a data member.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DressmakerCoop
{
    public interface IMessageLink
    {
        bool Send(byte[] data, int count);
        bool Receive(List<byte[]> into);
        void Close();
    }

    [DataContract]
    public struct WireRotation
    {
        [DataMember] public float X;
        [DataMember] public float Y;
        [DataMember] public float Z;
        [DataMember] public float W;
    }

    [DataContract]
    public struct WireVector
    {
        [DataMember] public float X;
        [DataMember] public float Y;
        [DataMember] public float Z;
    }
}
