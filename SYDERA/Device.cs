using System.Collections;

namespace SYDERA
{
    /// <summary>
    /// A pump found by discovery, as listed in the combo box.
    /// </summary>
    public class Device
    {
        public byte[] mac;
        public string Serial;
        public string Name;
        public string IP;
        public string Status;
        public int devNr;

        /// <summary>
        /// Devices are the same pump when their MACs are.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Device other && StructuralComparisons.StructuralEqualityComparer.Equals(mac, other.mac);
        }

        public override int GetHashCode()
        {
            return StructuralComparisons.StructuralEqualityComparer.GetHashCode(mac);
        }
    }
}
