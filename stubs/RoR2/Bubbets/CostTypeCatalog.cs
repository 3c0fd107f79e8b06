// Stand-in for the game's RoR2.CostTypeCatalog and RoR2.CostTypeDef: the item cost of a printer,
// whose payment game 1.5.0 makes in a local function of Init (PayCostItems).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RoR2
{
    public partial class CostTypeDef
    {
        public Action<PayCostContext, PayCostResults> payCost;

        // The payer's items, by name, and how many the purchase costs.
        public class PayCostContext
        {
            public List<string> items;
            public int cost;
        }

        public class PayCostResults
        {
            public List<string> itemsTaken = new List<string>();
        }
    }

    public static partial class CostTypeCatalog
    {
        public static CostTypeDef itemCost { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        {
            itemCost = new CostTypeDef { payCost = PayCostItems };

            // Takes the cost in the payer's scrap first, then in its other items.
            [MethodImpl(MethodImplOptions.NoInlining)]
            static void PayCostItems(CostTypeDef.PayCostContext context, CostTypeDef.PayCostResults results)
            {
                for (; context.cost > 0 && context.items.Count > 0; context.cost--)
                {
                    int i = context.items.IndexOf("ScrapWhite");
                    if (i < 0) i = 0;
                    results.itemsTaken.Add(context.items[i]);
                    context.items.RemoveAt(i);
                }
            }
        }
    }
}
