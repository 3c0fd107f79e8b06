// Stand-in for the game's card categories (RoR2.DirectorCardCategorySelection): weighted
// categories of cards, and the per-card weights a stage picks by, which each calcCardWeight
// handler may change.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class DirectorCardCategorySelection : ScriptableObject
    {
        public struct Category
        {
            public string name;
            public DirectorCard[] cards;
            public float selectionWeight;
        }

        public delegate void CalcCardWeight(DirectorCard card, ref float weight);

        public static event CalcCardWeight calcCardWeight;

        public Category[] categories = new Category[0];

        // Each available card's weight: its own, as the calcCardWeight handlers leave it, times its
        // category's.
        public Dictionary<DirectorCard, float> GenerateDirectorCardWeightedSelection()
        {
            var weights = new Dictionary<DirectorCard, float>();
            foreach (var category in categories)
                foreach (var card in category.cards)
                {
                    if (!card.IsAvailable()) continue;
                    float weight = card.selectionWeight;
                    calcCardWeight?.Invoke(card, ref weight);
                    weights[card] = weight * category.selectionWeight;
                }
            return weights;
        }
    }
}
