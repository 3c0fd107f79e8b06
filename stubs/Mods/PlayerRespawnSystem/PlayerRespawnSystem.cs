// Stand-in for PlayerRespawnSystem's respawn system (PlayerRespawnSystem.PlayerRespawnSystem):
// builds its respawner and one controller per enabled respawn type, and hooks the game while it
// lives (the mod has 35 hooks; here the stage start stands for them).
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace PlayerRespawnSystem
{
    public class PlayerRespawnSystem : MonoBehaviour
    {
        public PlayerRespawner playerRespawner;
        public Dictionary<RespawnType, RespawnController> respawnControllers;

        private void Awake()
        {
            playerRespawner = new PlayerRespawner();
            respawnControllers = new Dictionary<RespawnType, RespawnController>();
            foreach (var type in typeof(PlayerRespawnSystem).Assembly.GetTypes())
            {
                var associated = type.GetCustomAttribute<AssociatedRespawnType>();
                if (associated != null && !type.IsAbstract && (bool)type.GetProperty("IsEnabled").GetValue(null))
                    respawnControllers[associated.type] = (RespawnController)Activator.CreateInstance(type);
            }
            Stage.onStageStartGlobal += OnStageStart;
        }

        private void OnDestroy() => Stage.onStageStartGlobal -= OnStageStart;

        private void OnStageStart(Stage stage) => playerRespawner.OnStageStart();

        // The teleporter's charge hands respawning from the timers to the teleporter.
        public void OnTeleporterCharged()
        {
            foreach (var controller in respawnControllers.Values)
                if (controller is TeleporterRespawnController) controller.Activate(); else controller.Deactivate();
        }
    }

    // Players waiting to respawn, and whether the run is moving on to the next stage.
    public class PlayerRespawner
    {
        public readonly Queue<string> respawnQueue = new Queue<string>();

        public bool IsAdvancingStage { get; private set; }

        public void QueueRespawn(string user) => respawnQueue.Enqueue(user);

        public void OnStageAdvancing() => IsAdvancingStage = true;

        // The queued players respawn at the new stage.
        public void OnStageStart()
        {
            IsAdvancingStage = false;
            respawnQueue.Clear();
        }
    }

    public enum RespawnType { Timed, Teleporter }

    [AttributeUsage(AttributeTargets.Class)]
    public class AssociatedRespawnType : Attribute
    {
        public readonly RespawnType type;

        public AssociatedRespawnType(RespawnType type) => this.type = type;
    }

    // A way of respawning; only the active ones respawn players.
    public abstract class RespawnController
    {
        public bool IsActive { get; private set; }

        public void Activate() => IsActive = true;

        public void Deactivate() => IsActive = false;
    }

    // Respawns each dead player when their timer runs out; active from the run's start.
    [AssociatedRespawnType(RespawnType.Timed)]
    public class TimedRespawnController : RespawnController
    {
        public static bool IsEnabled => true;

        public readonly RespawnTimers userRespawnTimers = new RespawnTimers();

        public TimedRespawnController() => Activate();
    }

    // Respawns the dead players once the teleporter is charged.
    [AssociatedRespawnType(RespawnType.Teleporter)]
    public class TeleporterRespawnController : RespawnController
    {
        public static bool IsEnabled { get; set; } = true;
    }

    public class RespawnTimers
    {
        public readonly Dictionary<string, float> timers = new Dictionary<string, float>();

        public void SetTimer(string user, float seconds) => timers[user] = seconds;

        public void ClearTimers() => timers.Clear();
    }
}
