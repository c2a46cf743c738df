/*
 * Holds a set of player masters with weights and divides a whole-number amount among them in
 * proportion to those weights. Add merges repeated masters by summing their weights, and AddAll
 * copies another allocation's entries in through Add. Split floors each exact share and then hands
 * out the leftover units by the largest-remainder rule.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
namespace CompetitiveSurvival
{
    internal sealed class Allocation
    {
        /// <summary>
        /// Parallel lists where masters[i] owns weights[i]; Add keeps them the same length and
        /// never stores a master twice.
        /// </summary>
        private readonly List<CharacterMaster> masters = new List<CharacterMaster>();

        private readonly List<double> weights = new List<double>();

        /// <summary>
        /// Summed again on each read, so it reflects every Add so far.
        /// </summary>
        public double Total => weights.Sum();

        public static Allocation Single(CharacterMaster master)
        {
            // A missing or destroyed master gives null rather than an empty allocation, so callers
            // can fall back with ??.
            if (!master)
            {
                return null;
            }
            Allocation allocation = new Allocation();
            allocation.Add(master, 1.0);
            return allocation;
        }

        public void Add(CharacterMaster master, double weight)
        {
            // Null or destroyed masters and zero or negative weights are dropped, which keeps
            // every stored weight positive.
            if (!master || weight <= 0.0)
            {
                return;
            }
            // A repeated master adds to its existing entry, so Add(a, 2) followed by Add(a, 3)
            // leaves one entry of weight 5.
            int index = masters.IndexOf(master);
            if (index < 0)
            {
                masters.Add(master);
                weights.Add(weight);
            }
            else
            {
                weights[index] += weight;
            }
        }

        public void AddAll(Allocation other)
        {
            if (other == null)
            {
                return;
            }
            for (int i = 0; i < other.masters.Count; i++)
            {
                Add(other.masters[i], other.weights[i]);
            }
        }

        public List<KeyValuePair<CharacterMaster, ulong>> Split(ulong total)
        {
            List<KeyValuePair<CharacterMaster, ulong>> list = new List<KeyValuePair<CharacterMaster, ulong>>();
            double weightTotal = Total;
            // There is nothing to split when the amount is zero or no positive weight exists, so
            // an empty list is returned.
            if (total == 0 || weightTotal <= 0.0)
            {
                return list;
            }
            ulong[] amounts = new ulong[masters.Count];
            List<KeyValuePair<int, double>> remainders = new List<KeyValuePair<int, double>>();
            ulong assigned = 0;
            for (int i = 0; i < masters.Count; i++)
            {
                // Each exact share is floored and its fractional part kept; splitting 10 over
                // three equal weights floors each to 3 and leaves 1 unit.
                double exact = total * (weights[i] / weightTotal);
                amounts[i] = (ulong)System.Math.Floor(exact);
                assigned += amounts[i];
                remainders.Add(new KeyValuePair<int, double>(i, exact - amounts[i]));
            }
            // Leftover units go one at a time to the largest fractions, with ties going to the
            // lower index, so the 10-over-three case yields 4, 3, 3.
            foreach (KeyValuePair<int, double> remainder in from r in remainders
                                                            orderby r.Value descending, r.Key
                                                            select r)
            {
                if (assigned >= total)
                {
                    break;
                }
                amounts[remainder.Key]++;
                assigned++;
            }
            for (int j = 0; j < masters.Count; j++)
            {
                // Masters whose share rounds down to zero are left out of the result.
                if (amounts[j] != 0)
                {
                    list.Add(new KeyValuePair<CharacterMaster, ulong>(masters[j], amounts[j]));
                }
            }
            return list;
        }
    }
}
