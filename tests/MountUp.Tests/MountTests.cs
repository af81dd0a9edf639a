/*
 * xUnit tests that load the Mount plug-in into a fresh game for each test and drive it through the
 * host's interact key, routed RPCs and player controls, then check seats, ZDO fields, AI state,
 * stamina and colliders. Each test builds a Session, which writes the given settings to a
 * temporary folder's config file before the plug-in loads, then starts the game and spawns the
 * rider; disposing it destroys the plug-in and deletes the folder. The helpers find mount points
 * as the last children of a character's visual and read a character's ZDO through ZDOMan. Parallel
 * runs are off for the assembly because sessions change the current directory and share static
 * state such as Mount.isMounted, Time.time, Input and the player list.
 */
using System;
using System.IO;
using HarmonyLib;
using MountUp;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MountUp.Tests
{
    public class MountTests
    {
        /// <summary>
        /// Held as the modifier in every Host.Interact call; no session's settings set
        /// MountModifierKey, so the tests rely on the plug-in's default for it.
        /// </summary>
        private const KeyCode Shift = KeyCode.LeftShift;

        [Fact]
        public void LoadingThePlugin_BindsCustomMountsAndPatchesTheGame()
        {
            // Mount 1 gives its seat as JSON, while mount 2 names only a MountPointType; the test
            // expects loading to write Wolf's seat into mount 2's MountPoint entry.
            Session session = new Session("[CustomMounts]\nEnableCustomMounts = true\nCustomMountCount = 2\n" +
                "[CustomMount 1]\nName = Troll\nMountPoint = {\"x\":0.0,\"y\":1.5,\"z\":0.5}\n[CustomMount 2]\nName = Deer\nMountPointType = Wolf\n");
            string cfg = File.ReadAllText("BepInEx/config/Ralnelor.MountUp.cfg");
            Assert.Contains("[CustomMount 2]\n\n## Custom Mount Prefab Name\nName = Deer", cfg);
            Assert.Contains("MountPoint = {\"x\":0.0,\"y\":0.541,\"z\":0.257}", cfg);
            // Destroying the plug-in in Dispose sends it OnDestroy, after which no patches under
            // this id are expected.
            Assert.True(Harmony.HasAnyPatches("Ralnelor.MountUp"));
            Assert.Equal(new Vector3(0f, 1.5f, 0.5f), Seat(Host.SpawnCreature("Troll", Vector3.zero)).localPosition);
            Assert.Equal(new Vector3(0f, 0.541f, 0.257f), Seat(Host.SpawnCreature("Deer", Vector3.zero)).localPosition);

            // Disposed by hand rather than by using, so that the check after unloading can run.
            session.Dispose();
            Assert.False(Harmony.HasAnyPatches("Ralnelor.MountUp"));
        }

        [Fact]
        public void GameStart_RegistersTheMountRpcs()
        {
            using Session session = new Session();
            Humanoid wolf = Host.SpawnCreature("Wolf", Vector3.zero);
            // Target 0L with the creature's ZDOID, as the plug-in's own calls would route it; each
            // RPC is expected to have been registered by Game.Start.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "Mount", wolf.GetZDOID());
            Assert.False(wolf.GetBaseAI().enabled);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "MountControl", wolf.GetZDOID(), new Vector3(1f, 0f, 0f), true);
            Assert.Equal(new Vector3(1f, 0f, 0f), wolf.m_moveDir);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "Unmount", wolf.GetZDOID());
            Assert.True(wolf.GetBaseAI().enabled);
            Assert.True(wolf.GetBaseAI().m_patrol);
        }

        [Fact]
        public void MountPoints_SitAtTheTypesPositionScaledByLevel_OnlyOnMountableCreatures()
        {
            using Session session = new Session();
            // Level 2 picks the first scale, 1.5, so the seat is expected at (0, 4.4835, 1.905) in
            // the visual's space.
            Humanoid lox = Host.SpawnCreature("Lox", Vector3.zero, 2, 1.5f, 2f);
            Assert.Equal(new Vector3(0f, 2.989f, 1.27f) * 1.5f, Seat(lox).localPosition);
            Assert.Equal("PassengerMountPoint", Child(lox, 2).name);
            Assert.Equal(new Vector3(0f, 2.54f, -0.36f) * 1.5f, Child(lox, 2).localPosition);
            // Level 5 with only two scales is expected to use the last one, 2, giving (0, 5.978,
            // 2.54).
            Assert.Equal(new Vector3(0f, 2.989f, 1.27f) * 2f, Seat(Host.SpawnCreature("Lox", Vector3.zero, 5, 1.5f, 2f)).localPosition);

            Humanoid boar = Host.SpawnCreature("Boar", new Vector3(5f, 0f, 0f));
            // The boar sits at x 5, so its seat's world position is its local seat shifted by (5,
            // 0, 0).
            Assert.Equal(new Vector3(5f, 0.406f, 0f), Seat(boar).position);
            // The boar gets no passenger point: the child before its seat is the model.
            Assert.Equal("Model", Child(boar, 2).name);
            // A Troll with no custom mount enabled gets no seat, so the model stays the last
            // child.
            Assert.Equal("Model", Child(Host.SpawnCreature("Troll", Vector3.zero), 1).name);

            lox.gameObject.AddComponent<Tameable>();
            // Model, seat and passenger point: a second Tameable must not add seats again.
            Assert.Equal(3, lox.GetVisual().transform.childCount);
        }

        [Fact]
        public void Mount_WithTheModifierKey_SeatsTheRiderAndSkipsThePetting()
        {
            using Session session = new Session();
            Humanoid wolf = Host.SpawnCreature("Wolf", Vector3.zero);
            Host.Interact(session.Rider, wolf.gameObject, Shift);

            Assert.True(Mount.isMounted);
            Assert.Same(Seat(wolf), session.Rider.m_attachPoint);
            Assert.Equal(session.Rider.GetZDOID(), Zdo(wolf).GetZDOID("rider"));
            Assert.False(wolf.GetBaseAI().enabled);
            // Stays at -1000 when the petting is skipped; a pet writes Time.time, as the refusal
            // test checks.
            Assert.Equal(-1000f, wolf.GetComponent<Tameable>().m_lastPetTime);
        }

        [Fact]
        public void Refusals_LeaveTheGamesInteractionAndNobodyMounted()
        {
            using Session session = new Session("[General]\nCanMountWolf = false\nLoxPassenger = false\n[CustomMounts]\n" +
                "EnableCustomMounts = true\nCustomMountCount = 1\n[CustomMount 1]\nName = Troll\n");
            // Untamed, so the mount is refused even though custom mounts include Troll.
            Humanoid troll = Host.SpawnCreature("Troll", Vector3.zero);
            troll.m_tamed = false;
            Host.Interact(session.Rider, troll.gameObject, Shift);
            Assert.False(Mount.isMounted);

            Humanoid wolf = Host.SpawnCreature("Wolf", Vector3.zero);
            Host.Interact(session.Rider, wolf.gameObject, Shift);
            // CanMountWolf is off, so the game's own interaction runs and pets the wolf.
            Assert.Equal(Time.time, wolf.GetComponent<Tameable>().m_lastPetTime);

            Humanoid boar = Host.SpawnCreature("Boar", Vector3.zero);
            // Without the modifier held, the game's petting runs instead of mounting.
            session.Rider.Interact(boar.gameObject, false);
            Assert.Equal(Time.time, boar.GetComponent<Tameable>().m_lastPetTime);

            Humanoid lox = Host.SpawnCreature("Lox", Vector3.zero);
            // The seat is taken and LoxPassenger is off, so no passenger seat is offered.
            Occupy(lox, Host.SpawnPlayer("Owner", Seat(lox).position));
            Host.Interact(session.Rider, lox.gameObject, Shift);

            // CanMountPlayer is not set here, so riding another player is refused.
            Host.Interact(session.Rider, Host.SpawnPlayer("Carrier", Vector3.zero).gameObject, Shift);
            Assert.False(Mount.isMounted || Mount.isPassenger || session.Rider.IsAttached());
        }

        [Fact]
        public void Seat_IsRefusedOnlyWhileItsRiderIsOnlineAndNear()
        {
            using Session session = new Session();
            Humanoid boar = Host.SpawnCreature("Boar", Vector3.zero);
            Player owner = Host.SpawnPlayer("Owner", Seat(boar).position);
            Occupy(boar, owner);
            Host.Interact(session.Rider, boar.gameObject, Shift);
            Assert.False(Mount.isMounted);

            // Ten units away, the owner counts as no longer near, so the seat is free.
            owner.transform.position = new Vector3(0f, 0f, 10f);
            Host.Interact(session.Rider, boar.gameObject, Shift);
            Assert.True(Mount.isMounted);
            Controls(session.Rider, Vector3.zero, jump: true);

            Host.Interact(session.Rider, boar.gameObject, Shift);
            Assert.True(Mount.isMounted);
            Controls(session.Rider, Vector3.zero, jump: true);

            // An id no spawned player has, so the rider counts as offline and the seat is given.
            Zdo(boar).Set("rider", new ZDOID(2L, 7u));
            Host.Interact(session.Rider, boar.gameObject, Shift);
            Assert.True(Mount.isMounted);
        }

        [Fact]
        public void Passenger_RidesAnOccupiedLoxAndGetsOffByMoving()
        {
            using Session session = new Session();
            Humanoid lox = Host.SpawnCreature("Lox", Vector3.zero);
            Occupy(lox, Host.SpawnPlayer("Owner", Seat(lox).position));
            Host.Interact(session.Rider, lox.gameObject, Shift);
            Assert.True(Mount.isPassenger);
            // The passenger point is the child just before the seat.
            Assert.Same(Child(lox, 2), session.Rider.m_attachPoint);
            Assert.Equal(session.Rider.GetZDOID(), Zdo(lox).GetZDOID("passenger"));

            // Any movement input while a passenger gets the rider off and clears the ZDO field.
            Controls(session.Rider, Vector3.forward);
            Assert.False(Mount.isPassenger || session.Rider.IsAttached());
            Assert.Equal(ZDOID.None, Zdo(lox).GetZDOID("passenger"));
        }

        [Fact]
        public void Steering_TurnsTheRidersMovementIntoMountControlAtMostEveryFifthSecond()
        {
            using Session session = new Session();
            Humanoid wolf = Host.SpawnCreature("Wolf", Vector3.zero);
            Host.Interact(session.Rider, wolf.gameObject, Shift);
            // Looking along +x is a yaw of 90°, which turns forward into +x and left (-1, 0, 0)
            // into +z.
            session.Rider.SetLookDir(new Vector3(1f, 0f, 0f));

            Time.time += 0.25f;
            Controls(session.Rider, Vector3.forward, run: true);
            Assert.Equal(new Vector3(1f, 0f, 0f), wolf.transform.forward);
            Assert.Equal(new Vector3(1f, 0f, 0f), wolf.m_moveDir);
            Assert.True(wolf.m_run);
            Assert.True(session.Rider.IsAttached());

            // Only 0.1 s after the last sent control, below a fifth of a second, so the wolf keeps
            // its previous direction.
            Time.time += 0.1f;
            Controls(session.Rider, new Vector3(-1f, 0f, 0f));
            Assert.Equal(new Vector3(1f, 0f, 0f), wolf.m_moveDir);

            // Now 0.35 s since the last send, so left input goes through, turned to +z by the 90°
            // look.
            Time.time += 0.25f;
            Controls(session.Rider, new Vector3(-1f, 0f, 0f));
            Assert.Equal(new Vector3(0f, 0f, 1f), wolf.m_moveDir);

            Time.time += 0.25f;
            Controls(session.Rider, Vector3.zero);
            Assert.Equal(Vector3.zero, wolf.m_moveDir);
            Assert.True(session.Rider.IsAttached());
        }

        [Fact]
        public void GettingOff_ByJumpingOrWhenDetached_TurnsTheAiBackOn()
        {
            using Session session = new Session();
            Humanoid wolf = Host.SpawnCreature("Wolf", new Vector3(3f, 0f, 0f));
            Host.Interact(session.Rider, wolf.gameObject, Shift);
            Controls(session.Rider, Vector3.zero, jump: true);
            Assert.False(Mount.isMounted || session.Rider.IsAttached());
            Assert.True(wolf.GetBaseAI().enabled);
            // On getting off, the wolf is expected to patrol around where it stands.
            Assert.Equal(new Vector3(3f, 0f, 0f), wolf.GetBaseAI().m_patrolPoint);

            Host.Interact(session.Rider, wolf.gameObject, Shift);
            // Detaching without jumping: the next controls must notice the rider is no longer
            // attached and get off.
            session.Rider.AttachStop();
            Controls(session.Rider, Vector3.zero);
            Assert.False(Mount.isMounted);
            Assert.True(wolf.GetBaseAI().enabled);
        }

        [Fact]
        public void Stamina_DrainsByTheMountsModifier_AndStopsTheRunWhenSpent()
        {
            using Session session = new Session("[Stamina]\nRunningMountsUseStamina = true\n[CustomMounts]\nEnableCustomMounts = true\n" +
                "CustomMountCount = 1\n[CustomMount 1]\nName = Troll\nStaminaModifier = 2\n");
            Player rider = session.Rider;
            Host.Interact(rider, Host.SpawnCreature("Troll", Vector3.zero).gameObject, Shift);
            Controls(rider, Vector3.forward, run: true);
            // With StaminaModifier 2, half a second of running is expected to take 5 stamina, from
            // 100 to 95.
            rider.CheckRun(rider.m_moveDir, 0.5f);
            Assert.Equal(95f, rider.m_stamina, 3);
            Controls(rider, Vector3.zero, jump: true);

            Humanoid wolf = Host.SpawnCreature("Wolf", Vector3.zero);
            Host.Interact(rider, wolf.gameObject, Shift);
            // Moves past a fifth of a second since the previous controls, so the next run is sent.
            Time.time += 0.25f;
            Controls(rider, Vector3.forward, run: true);
            rider.CheckRun(rider.m_moveDir, 0.5f);
            // Wolf's default modifier is expected to take 6.875 over the same half second, from 95
            // to 93.125.
            Assert.Equal(93.125f, rider.m_stamina, 3);

            // Spent stamina must flash the Hud once and stop the wolf's run on the next control.
            rider.m_stamina = 0f;
            Time.time += 0.25f;
            Controls(rider, Vector3.forward, run: true);
            Assert.Equal(1, Hud.instance.m_noStaminaFlashes);
            Assert.False(wolf.m_run);
        }

        [Fact]
        public void Death_FreesTheRidersAndThePassengersSeat()
        {
            using Session session = new Session();
            Humanoid lox = Host.SpawnCreature("Lox", Vector3.zero);
            Host.Interact(session.Rider, lox.gameObject, Shift);
            session.Rider.OnDeath();
            Assert.False(Mount.isMounted);
            Assert.Equal(ZDOID.None, Zdo(lox).GetZDOID("rider"));

            Occupy(lox, Host.SpawnPlayer("Owner", Seat(lox).position));
            Host.Interact(session.Rider, lox.gameObject, Shift);
            session.Rider.OnDeath();
            Assert.False(Mount.isPassenger);
            Assert.Equal(ZDOID.None, Zdo(lox).GetZDOID("passenger"));
        }

        [Fact]
        public void Collider_ShrinksWhileMountedAndComesBackOnAttachStop()
        {
            using Session session = new Session();
            Host.Interact(session.Rider, Host.SpawnCreature("Boar", Vector3.zero).gameObject, Shift);
            // The spawn collider is 1.85 tall centred at 0.925; mounted, 0.75 tall centred at
            // 1.475 keeps the top at 1.85 while the bottom rises to 1.1.
            Assert.Equal(0.75f, session.Rider.m_collider.height);
            Assert.Equal(new Vector3(0f, 1.475f, 0f), session.Rider.m_collider.center);

            session.Rider.AttachStop();
            Assert.Equal(1.85f, session.Rider.m_collider.height);
            Assert.Equal(new Vector3(0f, 0.925f, 0f), session.Rider.m_collider.center);
        }

        [Fact]
        public void RidingAPlayer_AttachesToAFreshMountPointOnTheirVisual()
        {
            using Session session = new Session("[General]\nCanMountPlayer = true\n");
            Player carrier = Host.SpawnPlayer("Carrier", new Vector3(3f, 0f, 0f));
            Host.Interact(session.Rider, carrier.gameObject, Shift);
            Transform first = Seat(carrier);
            Assert.Same(first, session.Rider.m_attachPoint);
            // The carrier stands at x 3, so the fresh mount point's world position carries that
            // offset.
            Assert.Equal(new Vector3(3f, 0.6997871f, -0.2250879f), first.position);

            Host.Interact(session.Rider, carrier.gameObject, Shift);
            // The first point is destroyed, so Unity-style comparison with null holds, and a new
            // one replaces it, leaving model and seat as the two children.
            Assert.True(first.gameObject == null);
            Assert.Equal(2, carrier.GetVisual().transform.childCount);
            Assert.Same(Seat(carrier), session.Rider.m_attachPoint);
        }

        private static Transform Child(Character character, int fromLast)
        {
            Transform visual = character.GetVisual().transform;
            // fromLast 1 is the last child, 2 the one before it.
            return visual.GetChild(visual.childCount - fromLast);
        }

        private static Transform Seat(Character character) => Child(character, 1);

        private static ZDO Zdo(Character character) => ZDOMan.instance.GetZDO(character.GetZDOID());

        // Another player holds the seat, sitting on it.
        private static void Occupy(Character creature, Player owner) => Zdo(creature).Set("rider", owner.GetZDOID());

        private static void Controls(Player player, Vector3 movedir, bool jump = false, bool run = false)
        {
            // Jump is the seventh argument of SetControls and run the ninth; all other flags stay
            // false.
            player.SetControls(movedir, false, false, false, false, false, jump, false, run, false);
        }
    }

    // A game with the plug-in loaded from the given settings, as the example hosts it; Dispose unloads the plug-in.
    internal sealed class Session : IDisposable
    {
        /// <summary>
        /// A new temporary folder for each session, so config files never leak between tests.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly Mount plugin;

        public Session(string cfg = "")
        {
            // The plug-in's config path is relative, so it resolves inside this session's folder.
            Directory.SetCurrentDirectory(folder);
            Directory.CreateDirectory("BepInEx/config");
            // Written before the plug-in loads, so its settings are bound from this text; an empty
            // string leaves every setting at its default.
            File.WriteAllText("BepInEx/config/Ralnelor.MountUp.cfg", cfg);
            // The player list is static and would still hold players from earlier tests.
            Player.GetAllPlayers().Clear();
            // Time is static and never reset, so it only grows across tests.
            Time.time += 10f;
            plugin = Host.LoadPlugin();
            Host.StartGame();
            Rider = Host.SpawnPlayer("Rider", new Vector3(0f, 0f, -2f));
        }

        public Player Rider { get; }

        public void Dispose()
        {
            // The stub sends OnDestroy to the removed component, which lets the plug-in unload.
            UnityEngine.Object.Destroy(plugin);
            // Leaves the folder first, since it is still the current directory when it is deleted.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(folder, true);
        }
    }
}
