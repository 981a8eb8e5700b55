/*
 * Identifies a universe by destination address and universe number, with value equality, matching
 * hashing and an ordering that groups keys by address and then by number; both properties stay
 * settable after construction.
 */
using System.Net;

namespace JalneTec.WelvaLio.Contract;

public class UniverseKey : IComparable<UniverseKey>, IEquatable<UniverseKey>
{
    public IPAddress Destination { get; set; }

    public int UniverseId { get; set; }

    public UniverseKey(IPAddress destination, int universeId)
    {
        Destination = destination;
        UniverseId = universeId;
    }

    public override string ToString()
    {
        if (Destination != null)
        {
            return $"{UniverseId}@{Destination}";
        }

        return $"{UniverseId}";
    }

    public int CompareTo(UniverseKey other)
    {
        if (other == null)
        {
            return 0;
        }

        if (Equals(other.Destination, Destination))
        {
            // Negating the reversed comparison gives ascending UniverseId order.
            return -other.UniverseId.CompareTo(UniverseId);
        }

        if (Destination == null)
        {
            return -1;
        }

        if (other.Destination == null)
        {
            return 1;
        }

        var b1 = Destination.GetAddressBytes();
        var b2 = other.Destination.GetAddressBytes();
        if (b1.Length != b2.Length)
        {
            return b1.Length.CompareTo(b2.Length);
        }
        for(var i=0;i<b1.Length;i++)
        {
            var comparison = b1[i].CompareTo(b2[i]);
            if (comparison != 0)
            {
                return comparison;
            }
        }

        return -other.UniverseId.CompareTo(UniverseId);

    }

    public override int GetHashCode()
    {
        // Equal keys share Destination and UniverseId, so they hash alike.
        return (Destination?.GetHashCode() ?? 0) ^ UniverseId.GetHashCode();
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as UniverseKey);
    }

    public bool Equals(UniverseKey other)
    {
        if (other == null)
        {
            return false;
        }

        // The static Equals compares addresses by value and treats two null addresses as equal.
        if (!Equals(other.Destination, Destination))
        {
            return false;
        }

        if (other.UniverseId != UniverseId)
        {
            return false;
        }
        return true;
    }
}
