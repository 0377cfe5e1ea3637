/*
 * Saveable recruit counts for one notable. Peasants start at Jab.MAX_PESANT_RECRUITS. Nobles start
 * at Jab.MAX_NOBLE_RECRUITS only when allowed, and otherwise stay zero.
 */
using JusAdBellum;
using HarmonyLib;
using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.SaveSystem;

namespace JusAdBellum
{
    [SaveableRootClass(42666420)] public class Volunteers 
    {
        [SaveableField(1)] public int pesants;
        [SaveableField(2)] public int nobles;

        public Volunteers()
        {
            pesants = Jab.MAX_PESANT_RECRUITS;
            nobles = 0;
        }

        public Volunteers(bool canHaveNobles)
        {
            pesants = Jab.MAX_PESANT_RECRUITS;
            if (canHaveNobles) nobles = Jab.MAX_NOBLE_RECRUITS;
        }
        public override string ToString()
        {
            // Shows peasants then nobles, for example "5  |  0".
            return String.Format("{0}  |  {1}", pesants, nobles);
        }
    }

}
