/*
 * Abstract base for launch settings (launch type, single-cell flag and source ranges) that gives
 * value equality and a matching hash over those three properties.
 */
using System;

namespace MiteFen
{
    abstract class LaunchParams : IEquatable<LaunchParams>
    {
        
        public LaunchType LaunchType { get; protected set; }


        public bool SingleCellPrecendents { get; protected set; }

        public FastRangeStore Sources { get; protected set; }
        public bool Equals(LaunchParams other)
        {
            if (other == null)
            {
                return false;
            }

            return LaunchType == other.LaunchType && SingleCellPrecendents == other.SingleCellPrecendents && Sources.Equals(other.Sources);
        }

        public override bool Equals(object obj)
        {
            // Objects that are not LaunchParams become null through `as` and so compare unequal.
            return Equals(obj as LaunchParams);
        }

        public override int GetHashCode()
        {
            // Folds each property into a running hash, multiplying by 2459 before each addition.
            return ((unchecked(15121 * 2459) + LaunchType.GetHashCode()) * 2459 + SingleCellPrecendents.GetHashCode()) * 2459 + Sources.GetHashCode();
        }
    }
}
