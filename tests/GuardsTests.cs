/*
 * Runs the game's error guards through the shared "Game" fixture and checks what each one does.
 * Each test builds throwaway characters at its own x coordinate, so one test's attacks never reach
 * another test's objects. It then fires a game action that throws partway and checks both the
 * result (health, durations, pool entries, loaded assets) and the line the guard wrote to the
 * fixture's log. Static clocks and counters are read first and put back afterwards. The last three
 * tests patch the methods of GuardTargets through one shared Harmony instance, and each of those
 * methods is patched by only one test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using Xunit;

namespace CompatShield.Tests
{
    // Section 5, Error and Crash Protection: the five hit guards, the stun, pool and asset fixes,
    // and the three guard engines aimed at methods of the test's own.
    [Collection("Game")]
    public class GuardsTests
    {
        /// <summary>
        /// Shared by every class in the "Game" collection, so its log keeps lines from earlier
        /// tests as well as this one's.
        /// </summary>
        private readonly GameFixture fixture;

        public GuardsTests(GameFixture fixture) => this.fixture = fixture;

        // A character at x on a line of its own, made inactive first so that its components all
        // wake together, as a prefab's do. Without a body its health component throws on every hit;
        // without a health component its body fails every stat update.
        private static GameObject Character(string name, float x, bool body = true, bool health = true)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            if (body) go.AddComponent<CharacterBody>();
            if (health) go.AddComponent<HealthComponent>();
            go.transform.position = new Vector3(x, 0, 0);
            go.SetActive(true);
            return go;
        }

        // Three characters in a row, the middle one with no body, the game's event manager and an
        // attacker.
        private static GameObject[] Row(string what, float x) => new[]
        {
            Character(what + " victim 1", x), Character(what + " victim without body", x + 1, body: false), Character(what + " victim 3", x + 2),
            new GameObject("GlobalEventManager", typeof(GlobalEventManager)), new GameObject(what + " attacker"),
        };

        /// <summary>
        /// The hit tests expect 90 for victims that took their 10 damage and 100 for the bodyless
        /// victim, whose failed hit left its health untouched.
        /// </summary>
        private static float Health(GameObject go) => go.GetComponent<HealthComponent>().health;

        private static void Destroy(IEnumerable<GameObject> all)
        {
            // UnityEngine.Object.Destroy is deferred to the end of the current frame, so the
            // objects stay findable until the engine loop next advances.
            foreach (var go in all) UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Returns the latest matching line, copying the log with ToArray so the search runs on a
        /// fixed snapshot. Last throws InvalidOperationException when nothing matches, which makes
        /// a missing log line fail the test.
        /// </summary>
        private string Line(string part) => fixture.Log.Lines.ToArray().Last(l => l.Contains(part));

        [Fact]
        public void BlastCarriesOnPastATargetThatThrows()
        {
            var row = Row("Blast", 5000);
            try
            {
                // Centred on the middle victim with radius 5, the blast covers all three victims
                // at 5000 to 5002. The bodyless one throws, and the other two must still take
                // their 10 damage.
                new BlastAttack { attacker = row[4], baseDamage = 10, position = new Vector3(5001, 0, 0), radius = 5 }.Fire();
                Assert.Equal(new[] { 90f, 100f, 90f }, row.Take(3).Select(Health));
                var line = Line("Blast guard: a hit failed and the blast carried on (NullReferenceException");
                Assert.Contains("Victim Blast victim without body: body null", line);
                // Total is read after the blast, so the line must carry the running session count,
                // which includes failures from earlier tests.
                Assert.Contains("Failed hit " + BlastTargetGuard.Total + " this session.", line);
            }
            finally { Destroy(row); }
        }

        [Fact]
        public void FailingStatUpdateWaitsLongerEachTime()
        {
            var clock = StatsRetryGuard.Clock;
            var body = Character("Stats body without health", 6000, health: false);
            var tries = new List<float>();
            // Records the fixed time of every logged failure that names RecalculateStats. The
            // handler is removed in finally so that later tests add nothing to the list.
            Action<string> logged = line => { if (line.Contains("RecalculateStats")) tries.Add(Time.fixedTime); };
            Debug.Logged += logged;
            // Ties the guard's clock to fixed time, which EngineLoop.Frame advances in 1/60 s
            // steps, so every wait ends on a physics tick.
            StatsRetryGuard.Clock = () => Time.fixedTime;
            try
            {
                // 360 frames of 1/60 s give six seconds of simulated time.
                for (int i = 0; i < 360; i++) EngineLoop.Frame(1f / 60f);
                // Six seconds of ticks, and after the second try waits of 0.25, 0.5, 1 and 2 s,
                // each to the tick after it ends.
                var waits = tries.Skip(2).Zip(tries.Skip(1), (b, a) => b - a).ToArray();
                // Zip pairs each try from the third onward with the try before it, so for tries
                // t0, t1, t2 … it yields t2−t1, t3−t2 and so on. A further 4 s wait would end
                // after the six seconds (3.75 s of waits are already used after t1), so exactly
                // four are expected.
                Assert.Equal(4, waits.Length);
                // The expected wait is 0.25·2^i. For i = 2 that is 1 s, accepted from 0.999 to
                // 1.02 s; the upper slack covers rounding up to the next 1/60 s tick, about 0.0167
                // s.
                for (int i = 0; i < 4; i++) Assert.InRange(waits[i], 0.25f * (1 << i) - 0.001f, 0.25f * (1 << i) + 0.02f);
                Assert.Contains("Failure 1 in a row for this body", Line("Stats guard: a stat update failed on Stats body without health (NullReferenceException"));
            }
            finally
            {
                Debug.Logged -= logged;
                StatsRetryGuard.Clock = clock;
                UnityEngine.Object.Destroy(body);
                // One more frame lets the deferred Destroy take effect, so the failing body stops
                // logging into later tests.
                EngineLoop.Frame(1f / 60f);
            }
        }

        [Fact]
        public void MeleeCarriesOnPastAVictimThatThrows()
        {
            var row = Row("Melee", 7000);
            try
            {
                // Centred at 7001 with radius 5, the attack covers the victims at 7000 to 7002.
                new OverlapAttack { attacker = row[4], damage = 10, position = new Vector3(7001, 0, 0), radius = 5 }.Fire();
                Assert.Equal(new[] { 90f, 100f, 90f }, row.Take(3).Select(Health));
                Assert.Contains("Victim Melee victim without body: body null", Line("Overlap guard: a hit failed and the attack carried on (NullReferenceException"));
            }
            finally { Destroy(row); }
        }

        [Fact]
        public void DotTickGoesThroughEveryStackOnAVictimThatThrows()
        {
            var victim = Character("Dot victim without body", 8000, body: false);
            var attacker = new GameObject("Dot attacker");
            // The controller lives on its own object and reaches the bodyless victim only through
            // victimObject.
            var dots = new GameObject("DotController").AddComponent<DotController>();
            dots.victimObject = victim;
            // Total counts for the whole session, so the test measures how much it grows rather
            // than its value.
            int before = DotTickGuard.Total;
            try
            {
                // Three stacks that each last one tick: the tick must reach all of them to end them.
                for (int i = 0; i < 3; i++) dots.AddDot(attacker, Time.fixedDeltaTime, DotController.DotIndex.Bleed, 5);
                // Steps frames until fixed time changes, which means exactly one physics tick has
                // run, however many frames that takes.
                for (var tick = Time.fixedTime; Time.fixedTime == tick;) EngineLoop.Frame(1f / 60f);
                Assert.False(dots.HasDotActive(DotController.DotIndex.Bleed));
                // The guard counts one failure per stack, so three stacks ending on the same tick
                // add 3.
                Assert.Equal(before + 3, DotTickGuard.Total);
                Assert.Contains("DoT Bleed.", Line("DoT guard: a hit failed and the tick carried on (NullReferenceException"));
            }
            finally { Destroy(new[] { victim, attacker, dots.gameObject }); }
        }

        [Fact]
        public void BulletCarriesOnPastAVictimThatThrows()
        {
            var row = Row("Bullet", 9001);
            try
            {
                // From origin 9000 with a range of 5, the bullet covers the victims at 9001 to
                // 9003, and pierce lets it go on past each one.
                new BulletAttack { owner = row[4], damage = 10, origin = new Vector3(9000, 0, 0), maxDistance = 5, pierce = true }.Fire();
                Assert.Equal(new[] { 90f, 100f, 90f }, row.Take(3).Select(Health));
                Assert.Contains("Victim Bullet victim without body: body null", Line("Bullet guard: a hit failed and the bullet carried on (NullReferenceException"));
            }
            finally { Destroy(row); }
        }

        [Fact]
        public void StunOnABodyHitBeforeItsFirstFrameUsesItsModifiers()
        {
            var go = new GameObject("Just spawned");
            var stun = go.AddComponent<SetStateOnHurt>();
            // The duration modifier is added after SetStateOnHurt, and the call below happens in
            // the same frame, before the object has run any frame of its own.
            go.AddComponent<AlterBuffDuration>().durationMultiplier = 2f;
            try
            {
                // The 1.5 s base duration times the multiplier of 2 gives 3 s.
                Assert.Equal(3f, stun.GetModifiedDuration(1.5f, null));
                Assert.True(fixture.Log.Has("Freeze/stun: set up a just-spawned body's duration modifiers early so the hit could finish (shown once)"));
            }
            finally { UnityEngine.Object.Destroy(go); }
        }

        [Fact]
        public void PoolEntryWithNoDccsIsRemovedAtAwake()
        {
            // This entry has a dccs and must survive. The second entry in alwaysIncluded has a
            // weight but no dccs, and is the one to remove.
            var kept = new DccsPool.PoolEntry { dccs = ScriptableObject.CreateInstance<DirectorCardCategorySelection>(), weight = 1 };
            var pool = ScriptableObject.CreateInstance<DccsPool>();
            pool.name = "dpGuardsStage";
            pool.poolCategories = new[] { new DccsPool.Category { name = "Standard",
                alwaysIncluded = new[] { kept, new DccsPool.PoolEntry { weight = 1 } },
                includedIfConditionsMet = new DccsPool.PoolEntry[0], includedIfNoConditionsMet = new DccsPool.PoolEntry[0] } };
            var stage = new GameObject("SceneInfo");
            // The object stays inactive while the pool is assigned, so ClassicStageInfo's Awake
            // runs only at SetActive(true), where the fix removes the empty entry.
            stage.SetActive(false);
            stage.AddComponent<ClassicStageInfo>().interactableDccsPool = pool;
            try
            {
                stage.SetActive(true);
                // Only the original entry object is left in the array.
                Assert.Equal(new[] { kept }, pool.poolCategories[0].alwaysIncluded);
                Assert.Contains("found at Awake: category \"Standard\" [0] alwaysIncluded: 1 (empty reference", Line("Null dccs fix: removed 1 pool entry from dpGuardsStage"));
            }
            finally { UnityEngine.Object.Destroy(stage); }
        }

        // Puts a catalog holding these keys (each with an asset of its own) in the game, and
        // indexes every catalog again: the index is built at the first load of a game key, which
        // another test may have made already.
        private static GameObject[] Catalog(params string[] keys)
        {
            var catalog = new ResourceLocationMap();
            var assets = keys.Select(k => new GameObject(k)).ToArray();
            for (int i = 0; i < keys.Length; i++) catalog.Add(keys[i], assets[i]);
            Addressables.AddResourceLocator(catalog);
            // The index is rebuilt from the keys of every registered locator, not just the new
            // one, so it also covers catalogs that earlier tests added. A key listed by more than
            // one locator appears more than once in this sequence.
            AssetRedirect.BuildIndex(Addressables.ResourceLocators.SelectMany(l => l.Keys));
            return assets;
        }

        /// <summary>
        /// WaitForCompletion blocks until the load ends. For a key with nothing behind it, the
        /// tests expect a null result.
        /// </summary>
        private static GameObject Load(string key) => Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();

        [Fact]
        public void MovedAssetLoadsFromItsNewKey()
        {
            // The moved prefab's file name exists under exactly one key, while GuardsTwice's name
            // exists under two keys in different folders.
            var assets = Catalog("RoR2/DLC1/GuardsNew/GuardsMoved.prefab", "RoR2/Base/GuardsA/GuardsTwice.prefab", "RoR2/DLC1/GuardsB/GuardsTwice.prefab");
            // The old Base path has no asset of its own, so the returned object must be the one
            // registered under the DLC1 key with the same file name.
            Assert.Same(assets[0], Load("RoR2/Base/GuardsOld/GuardsMoved.prefab"));
            Assert.True(fixture.Log.Has("Assets: 'RoR2/Base/GuardsOld/GuardsMoved.prefab' moved to 'RoR2/DLC1/GuardsNew/GuardsMoved.prefab'"));
            // A name under two keys is no guess: the old key stays as it was and finds nothing.
            Assert.Null(Load("RoR2/Base/GuardsOld/GuardsTwice.prefab"));
            Assert.False(fixture.Log.Has("GuardsOld/GuardsTwice.prefab' moved"));
        }

        [Fact]
        public void KeyListedByTwoCatalogsIsStillOnePlace()
        {
            var asset = Catalog("RoR2/DLC2/GuardsNew/GuardsListedTwice.prefab")[0];
            // A second locator lists the same key with a different asset, and the index is
            // rebuilt. The load must still resolve, returning the first catalog's asset rather
            // than treating the name as ambiguous.
            Catalog("RoR2/DLC2/GuardsNew/GuardsListedTwice.prefab");
            Assert.Same(asset, Load("RoR2/Base/GuardsOld/GuardsListedTwice.prefab"));
        }

        /// <summary>
        /// One Harmony id holds the patches below. Nothing here unpatches them, so they stay in
        /// place for the rest of the session.
        /// </summary>
        private static readonly Harmony harmony = new Harmony("CompatShield.Tests.Guards");

        [Fact]
        public void HookThrowingAfterItsOrigNoLongerEscapes()
        {
            // The target is found by assembly, full type name and method name. A
            // NullReferenceException thrown after orig has run is then caught and logged with the
            // given description.
            AfterOrigGuard.Apply(harmony, typeof(GuardTargets).Assembly, typeof(GuardTargets).FullName, nameof(GuardTargets.LandHook),
                typeof(NullReferenceException), "a landing hook failed after the landing");
            var target = new GuardTargets();
            // Each call runs orig, which counts the landing, and then throws on effect.Length. Two
            // calls therefore give two landings but only one log line, because the message is
            // shown once.
            GuardTargets.LandHook(self => self.landed++, target);
            GuardTargets.LandHook(self => self.landed++, target);
            Assert.Equal(2, target.landed);
            Assert.Equal(1, fixture.Log.Count("After-orig guard: a landing hook failed after the landing (shown once)"));
        }

        [Fact]
        public void EventHandlerThatThrowsNoLongerAbortsTheEvent()
        {
            HandlerGuard.Apply(harmony, typeof(GuardTargets).Assembly, typeof(GuardTargets).FullName, nameof(GuardTargets.OnLandedShowEffect),
                typeof(NullReferenceException), "a landing effect handler failed");
            var target = new GuardTargets();
            Action<GuardTargets> handlers = GuardTargets.OnLandedShowEffect;
            // The throwing handler comes first in the multicast delegate. Without the guard, its
            // exception would stop the invocation before the counting handler ran.
            handlers += self => self.landed++;
            handlers(target);
            handlers(target);
            Assert.Equal(2, target.landed);
            Assert.Equal(1, fixture.Log.Count("Handler guard: a landing effect handler failed (shown once)"));
        }

        [Fact]
        public void InitialiserRunsPastAStatementThatThrows()
        {
            // The transpiler makes each statement of Init run on its own. int.Parse throws
            // FormatException on the text, so Middle keeps its default of 0 and Last is still set.
            harmony.Patch(typeof(GuardTargets).GetMethod(nameof(GuardTargets.Init)), transpiler: new HarmonyMethod(typeof(SafeStatements).GetMethod("Transpiler")));
            GuardTargets.Init();
            Assert.Equal(("first", 0, "last"), (GuardTargets.First, GuardTargets.Middle, GuardTargets.Last));
            Assert.Equal(1, fixture.Log.Count("GuardTargets.Init: Middle failed and was skipped (FormatException"));
        }
    }

    // Methods of the test's own for the guard engines to aim at.
    public class GuardTargets
    {
        /// <summary>
        /// Delegate type of LandHook's first parameter, the method the hook wraps and calls first.
        /// </summary>
        public delegate void orig_Land(GuardTargets self);

        public int landed;
        /// <summary>
        /// Never assigned, so it stays null and every read of effect.Length throws
        /// NullReferenceException, the failure each target depends on.
        /// </summary>
        public string effect;
        public int effectLength;
        /// <summary>
        /// Static results written by Init and read by InitialiserRunsPastAStatementThatThrows.
        /// </summary>
        public static string First, Last;
        public static int Middle;

        /// <summary>
        /// NoInlining keeps these methods as real call targets, so a Harmony patch takes effect at
        /// every call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LandHook(orig_Land orig, GuardTargets self)
        {
            orig(self);
            self.effectLength = self.effect.Length;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnLandedShowEffect(GuardTargets self) => self.effectLength = self.effect.Length;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        {
            First = "first";
            Middle = int.Parse("middle");
            Last = "last";
        }
    }
}
