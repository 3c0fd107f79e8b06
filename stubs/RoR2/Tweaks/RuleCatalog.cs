// Stand-in for the game's lobby rules (RoR2.RuleCatalog): built once at start from the artifacts
// and the game's items and equipment, each rule with an On and an Off choice; available from
// then on.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RoR2
{
    public static partial class RuleCatalog
    {
        public static readonly ResourceAvailability availability = new ResourceAvailability();
        public static readonly List<RuleDef> allRuleDefs = new List<RuleDef>();
        private static readonly List<RuleChoiceDef> allChoicesDefs = new List<RuleChoiceDef>();

        /// <summary>
        /// This stub uses a fixed short list of item and equipment names and has no difficulty
        /// rules. The game's RuleCatalog builds its rules from the full item and equipment
        /// catalogs.
        /// </summary>
        private static readonly string[] items = { "Hoof", "Syringe" };
        private static readonly string[] equipment = { "Fruit" };

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Init()
        {
            for (int i = 0; i < ArtifactCatalog.artifactCount; i++)
            {
                var artifact = ArtifactCatalog.GetArtifactDef((ArtifactIndex)i);
                AddRule("Artifacts." + artifact.name, artifact.nameToken, artifact.artifactIndex);
            }
            foreach (var item in items) AddRule("Items." + item, item, ArtifactIndex.None);
            foreach (var equip in equipment) AddRule("Equipment." + equip, equip, ArtifactIndex.None);
            availability.MakeAvailable();
        }

        private static void AddRule(string globalName, string nameToken, ArtifactIndex artifactIndex)
        {
            var rule = new RuleDef { globalName = globalName };
            foreach (var localName in new[] { "On", "Off" })
            {
                var choice = new RuleChoiceDef { localName = localName, tooltipNameToken = nameToken, artifactIndex = artifactIndex };
                rule.choices.Add(choice);
                allChoicesDefs.Add(choice);
            }
            allRuleDefs.Add(rule);
        }
    }
}
