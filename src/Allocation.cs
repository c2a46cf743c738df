using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
namespace CompetitiveSurvival
{
    /// <summary>
    /// Weighted set of player masters. Each master appears once and repeated adds raise its weight.
    /// </summary>
    internal sealed class Allocation
    {
        private readonly List<CharacterMaster> masters = new List<CharacterMaster>();

        private readonly List<double> weights = new List<double>();

        public double Total => weights.Sum();

        public static Allocation Single(CharacterMaster master)
        {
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
            // Destroyed masters and zero or negative weights are dropped, so every stored weight
            // is positive.
            if (!master || weight <= 0.0)
            {
                return;
            }
            int num = masters.IndexOf(master);
            if (num < 0)
            {
                masters.Add(master);
                weights.Add(weight);
            }
            else
            {
                weights[num] += weight;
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

        /// <summary>
        /// Splits an integer total in proportion to the weights. Each share is floored, then the
        /// units lost to flooring go to the largest remainders. Example: 10 over weights 1,1,1
        /// floors to 3,3,3, and the leftover unit goes to index 0. Zero shares are left out.
        /// </summary>
        public List<KeyValuePair<CharacterMaster, ulong>> Split(ulong total)
        {
            List<KeyValuePair<CharacterMaster, ulong>> list = new List<KeyValuePair<CharacterMaster, ulong>>();
            double total2 = Total;
            if (total == 0L || total2 <= 0.0)
            {
                return list;
            }
            ulong[] array = new ulong[masters.Count];
            List<KeyValuePair<int, double>> list2 = new List<KeyValuePair<int, double>>();
            ulong num = 0uL;
            for (int i = 0; i < masters.Count; i++)
            {
                double num2 = (double)total * (weights[i] / total2);
                array[i] = (ulong)System.Math.Floor(num2);
                num += array[i];
                list2.Add(new KeyValuePair<int, double>(i, num2 - (double)array[i]));
            }
            // Ties in the remainder go to the lower index, so the same input always splits the
            // same way.
            foreach (KeyValuePair<int, double> item in from r in list2
                                                       orderby r.Value descending, r.Key
                                                       select r)
            {
                if (num >= total)
                {
                    break;
                }
                array[item.Key]++;
                num++;
            }
            for (int j = 0; j < masters.Count; j++)
            {
                if (array[j] != 0L)
                {
                    list.Add(new KeyValuePair<CharacterMaster, ulong>(masters[j], array[j]));
                }
            }
            return list;
        }
    }
}
