// Stand-in for the game's RoR2.DccsPool: a stage's pool of DirectorCardCategorySelections by
// category, each in three lists of weighted entries.
using UnityEngine;

namespace RoR2
{
    public partial class DccsPool : ScriptableObject
    {
        public Category[] poolCategories;

        public class Category
        {
            public string name;
            public PoolEntry[] alwaysIncluded;
            public PoolEntry[] includedIfConditionsMet;
            public PoolEntry[] includedIfNoConditionsMet;
        }

        public class PoolEntry
        {
            public DirectorCardCategorySelection dccs;
            public float weight;
        }
    }
}
