/*
 * Lets a player ride tamed Lox, Boars, Wolves and configured custom creatures by holding a
 * modifier key while interacting, and can also let a player ride another player. Harmony patches
 * do the work. The Tameable Awake postfix adds a MountPoint child to the creature's visual, plus a
 * PassengerMountPoint on Lox. The Interact prefix attaches the player to one of those points. The
 * SetControls prefix turns the rider's input into MountControl RPCs sent to the creature's owner,
 * which steers the creature while its AI is switched off. The static isMounted, isPassenger and
 * mount fields carry the local player's riding state between these patches, and seat occupancy is
 * shared through the rider and passenger fields of the creature's ZDO.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MountUp
{
    [BepInPlugin("Ralnelor.MountUp", "Mount Up", "1.1.0")]
    [BepInProcess("valheim.exe")]
    public class Mount : BaseUnityPlugin
    {

        #region vars
        /// <summary>
        /// Chooses where a custom mount's seat comes from. Lox, Wolf and Boar reuse the built-in
        /// offsets, while Custom uses the MountPoint value from its config section as written.
        /// </summary>
        private enum MountPointType
        {
            Lox,
            Wolf,
            Boar,
            Custom
        }

        /// <summary>
        /// The same id is used by PatchAll and UnpatchSelf, so teardown removes only these patches.
        /// </summary>
        private readonly Harmony harmony = new Harmony("Ralnelor.MountUp");

        //Config
        private static ConfigEntry<bool> canMountLox;
        private static ConfigEntry<bool> canMountBoar;
        private static ConfigEntry<bool> canMountWolf;
        private static ConfigEntry<bool> canMountPlayer;
        private static ConfigEntry<bool> loxPassenger;

        /// <summary>
        /// Held together with the interact key. Both the Tameable and the Player interact patches
        /// read it with Input.GetKey at the moment of the interaction.
        /// </summary>
        private static ConfigEntry<KeyCode> mountModifierKey;

        /// <summary>
        /// When false, running while mounted costs nothing and the run flag is passed to the mount
        /// without a stamina check.
        /// </summary>
        private static ConfigEntry<bool> runningMountsUseStamina;
        /// <summary>
        /// Multiplier on a base drain of 5 per second in the CheckRun prefix. The Lox default of
        /// 0.5 gives 2.5 per second before status effects adjust it.
        /// </summary>
        private static ConfigEntry<float> LoxStaminaModifier;
        private static ConfigEntry<float> BoarStaminaModifier;
        private static ConfigEntry<float> WolfStaminaModifier;


        private static ConfigEntry<bool> customMountsEnabled;
        private static ConfigEntry<int> customMountCount;
        /// <summary>
        /// Maps a custom prefab name to its zero-based index in the four parallel custom lists
        /// below. Config section CustomMount 1 is index 0.
        /// </summary>
        private static Dictionary<String, int> mountNameDict;
        private static List<ConfigEntry<string>> customMountNames;
        private static List<ConfigEntry<MountPointType>> customMountPointTypes;
        private static List<ConfigEntry<Vector3>> customMountPoints;
        private static List<ConfigEntry<float>> customStaminaModifier;

        /// <summary>
        /// Local player's riding state, shared by all patches. isMounted means steering a mount;
        /// isPassenger means seated on a Lox passenger point. mount holds the creature in either
        /// case and is reset to null together with them.
        /// </summary>
        public static bool isMounted = false;
        public static bool isPassenger = false;

        /// <summary>
        /// Seat offsets in the creature visual's local space. They are multiplied by the level
        /// scale when the seat objects are created.
        /// </summary>
        private static Vector3 loxMountPos = new Vector3(0f, 2.989f, 1.27f);
        private static Vector3 loxPassengerPos = new Vector3(0f, 2.54f, -0.36f);
        private static Vector3 boarMountPos = new Vector3(0f, 0.406f, 0f);
        private static Vector3 wolfMountPos = new Vector3(0f, 0.541f, 0.257f);

        public static ManualLogSource logger;

        public static Character mount;

        #endregion
        #region Initalizers
        /// <summary>
        /// Registers the three RPCs once a game starts. The rider sends them to the creature's
        /// owner, which handles them with the Tameable_Awake_Patch methods.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class Game_Start_Patch
        {
            private static void Postfix()
            {
                ZRoutedRpc.instance.Register<ZDOID, Vector3, bool>("MountControl", Tameable_Awake_Patch.RPC_MountControl);
                ZRoutedRpc.instance.Register<ZDOID>("Mount", Tameable_Awake_Patch.RPC_Mount);
                ZRoutedRpc.instance.Register<ZDOID>("Unmount", Tameable_Awake_Patch.RPC_Unmount);
            }
        }

        /// <summary>
        /// Binds every config entry before harmony.PatchAll, so the entries are populated before
        /// any patch runs.
        /// </summary>
        private void Awake()
        {
            canMountLox = Config.Bind("General", "CanMountLox", true, "Can Lox be mounted");
            canMountWolf = Config.Bind("General", "CanMountWolf", true, "Can Wolves be mounted");
            canMountBoar = Config.Bind("General", "CanMountBoar", true, "Can Boars be mounted");
            canMountPlayer = Config.Bind("General", "CanMountPlayer", false, "Experimental: Can Players be mounted");
            loxPassenger = Config.Bind("General", "LoxPassenger", true, "Can Lox carry a second passenger");

            mountModifierKey = Config.Bind("General", "MountModifierKey", KeyCode.LeftShift, "This key plus your interact key will attempt to mount");

            runningMountsUseStamina = Config.Bind("Stamina", "RunningMountsUseStamina", false, "If you run with a mount, it uses Stamina");

            LoxStaminaModifier = Config.Bind("Stamina", "LoxStaminaModifier", 0.50f, "Modifier to stamina usage with running Lox");
            WolfStaminaModifier = Config.Bind("Stamina", "WolfStaminaModifier", 0.75f, "Modifier to stamina usage with running Wolf");
            BoarStaminaModifier = Config.Bind("Stamina", "BoarStaminaModifier", 1f, "Modifier to stamina usage with running Boar");


            customMountsEnabled = Config.Bind("CustomMounts", "EnableCustomMounts", false, "Enable Custom Mounts");
            customMountCount = Config.Bind("CustomMounts", "CustomMountCount", 0, "Number of Custom Mounts to read from config");

            mountNameDict = new Dictionary<string, int>();
            customMountNames = new List<ConfigEntry<string>>();
            customMountPointTypes = new List<ConfigEntry<MountPointType>>();
            customMountPoints = new List<ConfigEntry<Vector3>>();
            customStaminaModifier = new List<ConfigEntry<float>>();

            // Reads customMountCount sections; a count of 0 or less means no custom mounts exist.
            // Each pass appends to every list, so index i - 1 lines up across names, types, points
            // and modifiers. Two sections with the same Name make Dictionary.Add throw, which ends
            // Awake before PatchAll.
            for (int i = 1; i <= customMountCount.Value; i++)
            {
                customMountNames.Add(Config.Bind($"CustomMount {i}", "Name", $"CustomMount {i}", "Custom Mount Prefab Name"));
                mountNameDict.Add(customMountNames[i - 1].Value, i - 1);
                customMountPointTypes.Add(Config.Bind($"CustomMount {i}", "MountPointType", MountPointType.Custom, "Mount point Type"));
                // Holds the preset for the Lox, Wolf or Boar types. The Custom type keeps
                // Vector3.zero as its bound default.
                Vector3 mountPos = Vector3.zero;
                switch (customMountPointTypes[i - 1].Value)
                {
                    case MountPointType.Lox:
                        mountPos = loxMountPos;
                        break;
                    case MountPointType.Wolf:
                        mountPos = wolfMountPos;
                        break;
                    case MountPointType.Boar:
                        mountPos = boarMountPos;
                        break;
                    default:
                        break;

                }
                customMountPoints.Add(Config.Bind($"CustomMount {i}", "MountPoint", mountPos, "Mount points"));
                customStaminaModifier.Add(Config.Bind($"CustomMount {i}", "StaminaModifier", 1f, "Stamina Modifier (Note: Requires RunningMountsUseStamina to be true to have an effect"));
                // For a non-Custom type the preset overwrites whatever MountPoint the file holds.
                // Only the Custom type uses a hand-edited point.
                if (customMountPointTypes[i - 1].Value != MountPointType.Custom)
                {
                    customMountPoints[i - 1].Value = mountPos;


                }

            }

            harmony.PatchAll();

            logger = Logger;
        }

        /// <summary>
        /// Removes the patches and clears the riding state when the plugin object is destroyed, so
        /// no mount reference outlives it.
        /// </summary>
        private void OnDestroy()
        {

            harmony.UnpatchSelf();
            isMounted = false;
            isPassenger = false;
            mount = null;

        }

        #endregion

        #region WalkingPatches

        /// <summary>
        /// Adds the seat objects when a tameable creature wakes. Also hosts the RPC handlers that
        /// drive the creature on its owner's machine.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), "Awake")]
        private static class Tameable_Awake_Patch
        {
            private static void Postfix(ref Tameable __instance, ZNetView ___m_nview)
            {


                Character character = __instance.GetComponentInChildren<Humanoid>();
                // A MountPoint as the last child means this visual was already set up, so nothing
                // is added twice.
                if (!character.GetVisual().transform.GetChild(character.GetVisual().transform.childCount - 1).name.Equals("MountPoint"))
                {
                    // Drops the last seven characters of the instance name, so Lox(Clone) becomes
                    // Lox, matching the config and dictionary keys.
                    string mountName = __instance.name.Substring(0, __instance.name.Length - 7);
                    logger.LogInfo($"{mountName} Awake");
                    // Only Lox, Boar, Wolf and enabled custom names get seats. The canMount
                    // settings are checked in the Interact prefix, not here.
                    if (!((customMountsEnabled.Value && mountNameDict.ContainsKey(mountName)) || mountName.Equals("Lox") || mountName.Equals("Boar") || mountName.Equals("Wolf")))
                    {
                        return;
                    }


                    LevelEffects levelEffects = __instance.GetComponentInChildren<LevelEffects>();
                    float modifier = 1f;
                    // Level 1 keeps a scale of 1. Higher levels use the level setup for that
                    // level, capped by the list length: with two setups, level 2 reads index 0 and
                    // level 3 or above reads index 1. A scale of 1.1 lifts the Lox seat from 2.989
                    // to about 3.288.
                    if (levelEffects && character.GetLevel() > 1)
                    {
                        int level = Mathf.Min(levelEffects.m_levelSetups.Count + 1, character.GetLevel());
                        modifier = levelEffects.m_levelSetups[level - 2].m_scale;
                        logger.LogInfo("New " + modifier);
                    }

                    // The passenger point is created first so that MountPoint ends up as the last
                    // child and PassengerMountPoint as the one before it. Interact, CanMount and
                    // CanRide find the seats by exactly that order.
                    if (mountName.Equals("Lox"))
                    {
                        GameObject passengerMount = new GameObject("PassengerMountPoint");
                        passengerMount.transform.parent = character.GetVisual().transform;
                        passengerMount.transform.rotation = __instance.transform.rotation;
                        passengerMount.transform.localPosition = loxPassengerPos * modifier;
                    }

                    GameObject mount = new GameObject("MountPoint");
                    mount.transform.parent = character.GetVisual().transform;
                    // The seat copies the creature's world rotation, so the attached player faces
                    // the way the creature faces.
                    mount.transform.rotation = __instance.transform.rotation;
                    //Move Mount forward(blue) up(green) right(red) so we are on their back
                    Vector3 mountPoint = Vector3.zero;
                    switch (mountName)
                    {
                        case "Lox":
                            mountPoint = loxMountPos;
                            break;
                        case "Boar":
                            mountPoint = boarMountPos;
                            break;
                        case "Wolf":
                            mountPoint = wolfMountPos;
                            break;
                        default:
                            // An unknown name, or custom mounts being disabled, leaves the seat at
                            // the creature's origin.
                            if (customMountsEnabled.Value && customMountCount.Value > 0 && mountNameDict.ContainsKey(mountName))
                            {
                                mountPoint = customMountPoints[mountNameDict[mountName]].Value;
                            }
                            break;
                    }
                    mount.transform.localPosition = mountPoint * modifier;

                }
            }

            /// <summary>
            /// Runs on the creature's owner. Turning its BaseAI off stops the AI's own updates
            /// while MountControl steers the creature.
            /// </summary>
            public static void RPC_Mount(long sender, ZDOID characterID)
            {
                GameObject gameObject = ZNetScene.instance.FindInstance(characterID);
                if (gameObject != null)
                {
                    Character targetCharacter = gameObject.GetComponent<Character>();
                    if (targetCharacter)
                    {
                        targetCharacter.GetBaseAI().enabled = false;

                    }
                }
            }

            /// <summary>
            /// Runs on the creature's owner. Turns the AI back on and calls SetPatrolPoint before
            /// the creature resumes on its own.
            /// </summary>
            public static void RPC_Unmount(long sender, ZDOID characterID)
            {
                GameObject gameObject = ZNetScene.instance.FindInstance(characterID);
                if (gameObject != null)
                {
                    Character targetCharacter = gameObject.GetComponent<Character>();
                    if (targetCharacter)
                    {
                        targetCharacter.GetBaseAI().enabled = true;
                        targetCharacter.GetBaseAI().SetPatrolPoint();
                    }
                }
            }

            /// <summary>
            /// Receives the rider's world-space direction at most once every 0.2 seconds. A zero
            /// direction stops the creature and keeps its current facing; any other direction turns
            /// and moves it.
            /// </summary>
            public static void RPC_MountControl(long sender, ZDOID characterID, Vector3 movedir, bool run)
            {
                GameObject gameObject = ZNetScene.instance.FindInstance(characterID);
                if (gameObject != null)
                {
                    Character targetCharacter = gameObject.GetComponent<Character>();
                    if (targetCharacter)
                    {
                        if (movedir != Vector3.zero)
                        {

                            MoveTowards(targetCharacter, movedir, run);
                        }
                        else
                        {
                            StopMoving(targetCharacter);
                        }
                    }
                }
            }

            private static float m_jumpTimer;

            /// <summary>
            /// Follows the BaseAI movement fields. With smooth movement the creature moves along
            /// its own forward, scaled down by how far it still has to turn: with m_moveMinAngle 90
            /// and a 45 degree gap the scale is 0.5, and at 90 degrees or more it stands still.
            /// Without smooth movement it moves only once it faces within m_moveMinAngle and
            /// otherwise halts while turning.
            /// </summary>
            private static void MoveTowards(Character character, Vector3 dir, bool run)
            {
                dir = dir.normalized;
                LookTowards(character, dir);
                if (character.GetBaseAI().m_smoothMovement)
                {
                    float angle = Vector3.Angle(dir, character.GetVisual().transform.forward);
                    float scale = 1f - Mathf.Clamp01(angle / character.GetBaseAI().m_moveMinAngle);
                    Vector3 moveDir = character.GetVisual().transform.forward * scale;
                    // Keeps the requested vertical part. That part is non-zero only for flying
                    // mounts, because the rider flattens lookDir for all others.
                    moveDir.y = dir.y;
                    character.SetMoveDir(moveDir);
                    character.SetRun(run);
                    if (character.GetBaseAI().m_jumpInterval > 0f && m_jumpTimer >= character.GetBaseAI().m_jumpInterval)
                    {
                        m_jumpTimer = 0f;
                        character.Jump();
                    }
                }
                else if (IsLookingTowards(character, dir, character.GetBaseAI().m_moveMinAngle))
                {
                    character.SetMoveDir(dir);
                    character.SetRun(run);
                    if (character.GetBaseAI().m_jumpInterval > 0f && m_jumpTimer >= character.GetBaseAI().m_jumpInterval)
                    {
                        m_jumpTimer = 0f;
                        character.Jump();
                    }

                }
                else
                {
                    StopMoving(character);
                }
            }

            /// <summary>
            /// Looking along its current forward replaces any earlier turn request.
            /// </summary>
            private static void StopMoving(Character character)
            {
                character.SetMoveDir(Vector3.zero);

                Vector3 dir = character.GetVisual().transform.forward;
                LookTowards(character, dir);
            }

            /// <summary>
            /// Compares headings on the horizontal plane only, so slope and pitch do not count
            /// toward the angle.
            /// </summary>
            private static bool IsLookingTowards(Character character, Vector3 dir, float minAngle)
            {
                dir.y = 0f;
                Vector3 forward = character.GetVisual().transform.forward;
                forward.y = 0f;
                return Vector3.Angle(dir, forward) < minAngle;
            }

            private static void LookTowards(Character character, Vector3 dir)
            {
                character.SetLookDir(dir);
            }
        }

        /// <summary>
        /// Takes over mount attempts on tamed creatures when the modifier key is held. Returning
        /// false skips the game's own interaction; returning true lets it run.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), "Interact")]
        private class Tameable_Interact_Patch
        {
            private static bool Prefix(ref Humanoid user, ref bool hold, ZNetView ___m_nview, Character ___m_character)
            {

                // Held interactions go to the game unchanged.
                if (hold)
                {
                    return true;
                }

                if (!___m_nview.IsValid())
                {
                    return true;
                }

                string mountName = ___m_character.name.Substring(0, ___m_character.name.Length - 7);


                // The built-in kinds need their canMount setting. Custom names only need custom
                // mounts enabled and a dictionary entry.
                if (___m_character.IsTamed() && (((mountName.Equals("Lox") && canMountLox.Value) ||
                                                (mountName.Equals("Boar") && canMountBoar.Value) ||
                                                (mountName.Equals("Wolf") && canMountWolf.Value)) ||
                                                (customMountsEnabled.Value && mountNameDict.ContainsKey(mountName))))
                {
                    logger.LogInfo($"{user.GetHoverName()} wants to interact with {___m_character.GetHoverName()}");

                    if (Input.GetKey(mountModifierKey.Value))
                    {

                        // A player who is already riding or seated cannot start a second attach.
                        // The code then falls through to return true, and the normal interaction
                        // happens.
                        if (!isMounted && !isPassenger)
                        {
                            logger.LogInfo($"{user.GetHoverName()} wants to mount {___m_character.GetHoverName()}");


                            GameObject mountVisual = ___m_character.GetVisual();
                            Transform attachTo;
                            Vector3 attachLocalPos = Vector3.zero;

                            // Relies on the order set up by the Awake postfix: MountPoint is the
                            // last child of the visual and PassengerMountPoint the one before it.
                            Transform mountPoint = mountVisual.transform.GetChild(mountVisual.transform.childCount - 1);
                            Transform passengerMount = mountVisual.transform.GetChild(mountVisual.transform.childCount - 2);
                            string attachAnimation = "attach_chair";
                            // The driver seat is tried first. The passenger seat is offered only
                            // when the driver seat is taken.
                            if (CanMount(user, ___m_character))

                            {
                                logger.LogInfo($"{user.GetHoverName()} is mounting {___m_character.GetHoverName()}");
                                attachTo = mountPoint.transform;
                                // isMounted is set before AttachStart, so the AttachStart prefix
                                // sees it and shrinks the rider's collider.
                                isMounted = true;

                                user.AttachStart(attachTo, false, false, attachAnimation, attachLocalPos);
                                mount = ___m_character;

                                // Writing rider into the creature's ZDO lets CanMount on other
                                // clients see that the seat is taken.
                                ZDOMan.instance.GetZDO(___m_character.GetZDOID()).Set("rider", user.GetZDOID());
                                // The owner disables the creature's AI through the Mount RPC, and
                                // the next line disables it on this client as well.
                                ZRoutedRpc.instance.InvokeRoutedRPC(___m_character.GetOwner(), "Mount", new object[] { mount.GetZDOID() });
                                mount.GetBaseAI().enabled = false;

                                return false;

                            }
                            else if (___m_character.name.Equals("Lox(Clone)") && loxPassenger.Value && CanRide(user, ___m_character))
                            {
                                logger.LogInfo($"{user.GetHoverName()} is riding passenger on {___m_character.GetHoverName()}");

                                attachTo = passengerMount.transform;
                                isPassenger = true;
                                mount = ___m_character;
                                ZDOMan.instance.GetZDO(___m_character.GetZDOID()).Set("passenger", user.GetZDOID());
                                user.AttachStart(attachTo, false, false, attachAnimation, attachLocalPos);
                                return false;
                            }

                            logger.LogInfo($"{user.GetHoverName()} failed to mount {___m_character.GetHoverName()}");
                        }
                    }

                }

                return true;
            }

            /// <summary>
            /// Decides whether the driver seat is free. It is free when the stored rider is this
            /// player or none, when that rider is more than 4 units from the MountPoint, or when no
            /// listed player has that ID. For example, a rider standing 5 units away counts as gone
            /// and the seat is handed over, while one at 3 units blocks it.
            /// </summary>
            private static bool CanMount(Character rider, Character mount)
            {
                ZDO vehicleZDO = ZDOMan.instance.GetZDO(mount.GetZDOID());
                ZDOID riderID = rider.GetZDOID();

                ZDOID occupantID = vehicleZDO.GetZDOID("rider");
                Transform mountPoint = mount.GetVisual().transform.GetChild(mount.GetVisual().transform.childCount - 1);


                if (riderID == occupantID || occupantID == ZDOID.None)
                {
                    Debug.Log("Same Rider ID or Current Rider None");
                    return true;
                }

                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player.GetZDOID() == occupantID)
                    {
                        logger.LogInfo($"Distance: {Vector3.Distance(player.transform.position, mountPoint.transform.position)}");
                        if (Vector3.Distance(player.transform.position, mountPoint.transform.position) > 4)
                        {
                            logger.LogInfo("Current Rider Distant");
                            return true;
                        }
                        else
                        {
                            logger.LogInfo("Current Rider Near");
                            return false;
                        }
                    }
                }
                logger.LogInfo("Current Rider not online");
                return true;
            }

            /// <summary>
            /// Applies the same test as CanMount, but to the passenger field and the
            /// PassengerMountPoint.
            /// </summary>
            private static bool CanRide(Character rider, Character mount)
            {
                ZDO vehicleZDO = ZDOMan.instance.GetZDO(mount.GetZDOID());
                ZDOID riderID = rider.GetZDOID();

                ZDOID occupantID = vehicleZDO.GetZDOID("passenger");
                Transform passengerMount = mount.GetVisual().transform.GetChild(mount.GetVisual().transform.childCount - 2);


                if (riderID == occupantID || occupantID == ZDOID.None)
                {
                    Debug.Log("Same Passenger ID or Current Passenger None");
                    return true;
                }

                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player.GetZDOID() == occupantID)
                    {
                        logger.LogInfo($"Distance: {Vector3.Distance(player.transform.position, passengerMount.transform.position)}");
                        if (Vector3.Distance(player.transform.position, passengerMount.transform.position) > 4)
                        {
                            logger.LogInfo("Current Passenger Distant");
                            return true;
                        }
                        else
                        {
                            logger.LogInfo("Current Passenger Near");
                            return false;
                        }
                    }

                }
                logger.LogInfo("Current Passenger not online");
                return true;
            }
        }

        /// <summary>
        /// Experimental riding on another player. After a normal interaction with a player, holding
        /// the modifier key attaches the interacting player to a MountPoint on the target's visual.
        /// isMounted is never set on this path, so no steering RPCs or collider shrink follow.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Interact", new Type[] { typeof(GameObject), typeof(bool) })]
        private class PlayerInteract_Patch
        {
            private static void Postfix(GameObject go, bool hold, ref float ___m_lastHoverInteractTime, Player __instance)
            {
                Player player = go.GetComponentInParent<Player>();
                bool hasModifierKey = Input.GetKey(mountModifierKey.Value);
                if (player != null && canMountPlayer.Value && hasModifierKey)
                {
                    ___m_lastHoverInteractTime = Time.time;
                    GameObject playerVisual = player.GetVisual();

                    // An earlier MountPoint is unparented before Destroy. Unity destroys objects
                    // at the end of the frame, so unparenting makes sure the old point is no
                    // longer a child when the new one is added in the same frame.
                    if (playerVisual.transform.GetChild(playerVisual.transform.childCount - 1).gameObject.name.Equals("MountPoint"))
                    {
                        Transform child = playerVisual.transform.GetChild(playerVisual.transform.childCount - 1);
                        child.parent = null;
                        Destroy(child.gameObject);
                    }


                    // Create attach Point
                    GameObject attachPoint = new GameObject("MountPoint")
                    {
                        transform = { parent = playerVisual.transform }
                    };
                    // Fixed seat offset on the target player's back, in the target visual's local
                    // space.
                    Vector3 localPosition = new Vector3(0f, 0.6997871f, -0.2250879f);
                    attachPoint.transform.rotation = playerVisual.transform.rotation;
                    attachPoint.transform.localPosition = localPosition;



                    Transform attachTo = attachPoint.transform;
                    Vector3 attachLocalPos = Vector3.zero;
                    string attachAnimation = "attach_chair";
                    __instance.AttachStart(attachTo, false, false, attachAnimation, attachLocalPos);
                }
            }
        }

        /// <summary>
        /// Charges stamina while a mount runs. The base is 5 per second times the mount's modifier:
        /// a Lox at 0.5 gives 2.5 per second, so a 0.02 second frame costs 0.05 before status
        /// effects change the rate.
        /// </summary>
        [HarmonyPatch(typeof(Player), "CheckRun")]
        private class Player_CheckRun_patch
        {
            private static void Prefix(float dt, Player __instance)
            {
                if (isMounted && runningMountsUseStamina.Value && __instance.m_run)
                {
                    // Uses the same seven-character trim as the other patches. A name with no
                    // matching case or custom entry keeps a modifier of 1.
                    string mountName = mount.name.Substring(0, mount.name.Length - 7);
                    float staminaModifier = 1f;

                    switch (mountName)
                    {
                        case "Lox":
                            staminaModifier = LoxStaminaModifier.Value;
                            break;
                        case "Wolf":
                            staminaModifier = WolfStaminaModifier.Value;
                            break;
                        case "Boar":
                            staminaModifier = BoarStaminaModifier.Value;
                            break;
                        default:
                            if (customMountsEnabled.Value && customMountCount.Value > 0 && mountNameDict.ContainsKey(mountName))
                            {
                                staminaModifier = customStaminaModifier[mountNameDict[mountName]].Value;
                            }
                            break;
                    }

                    float baseDrainPerSecond = 5f * staminaModifier;
                    // Status effects may adjust the drain through the ref argument before it is
                    // spent.
                    __instance.m_seman.ModifyRunStaminaDrain(baseDrainPerSecond, ref baseDrainPerSecond);
                    __instance.UseStamina(dt * baseDrainPerSecond);
                }
            }
        }

        /// <summary>
        /// Turns the local player's input into mount commands and zeroes the player's own movement
        /// while riding.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetControls")]
        private class Player_move_patch
        {
            /// <summary>
            /// Time of the last MountControl send, shared across all calls. It limits sends to one
            /// per 0.2 seconds, about five a second.
            /// </summary>
            private static float m_sendMountControlTime;

            private static void Prefix(ref Vector3 movedir,
                                        ref bool attack,
                                        bool attackHold,
                                        bool secondaryAttack,
                                        bool block,
                                        bool blockHold,
                                        bool jump,
                                        bool crouch,
                                        bool run,
                                        bool autoRun,
                                        Player __instance,
                                        Vector3 ___m_lookDir,
                                        ZNetView ___m_nview,
                                        ref bool ___m_attack)
            {
                // A passenger leaves on any movement or action, when the mount is lost, or when no
                // longer attached, and the passenger field is freed for the next player. Otherwise
                // the passenger's input passes through to the next check unchanged.
                if (isPassenger)
                {
                    if (movedir != Vector3.zero || mount == null || !__instance.IsAttached() || (attack | secondaryAttack | block | blockHold | jump | crouch))
                    {
                        if (mount != null)
                        {
                            ZDOMan.instance.GetZDO(mount.GetZDOID()).Set("passenger", ZDOID.None);
                        }
                        isPassenger = false;
                        mount = null;
                        return;
                    }
                }

                if (!isMounted)
                {
                    return;
                }
                // Attack, block, jump or crouch dismounts. The creature's AI is re-enabled both
                // locally and on its owner through Unmount. The rider field is left set, and
                // CanMount later treats a distant or offline rider as free.
                if (mount == null || !__instance.IsAttached() || (attack | secondaryAttack | block | blockHold | jump | crouch))
                {
                    if (mount != null)
                    {
                        mount.GetBaseAI().enabled = true;
                        ZRoutedRpc.instance.InvokeRoutedRPC(mount.GetOwner(), "Unmount", new object[] { mount.GetZDOID() });
                    }
                    isMounted = false;
                    mount = null;
                    return;
                }
                // Ground mounts steer on the horizontal plane, while flying mounts keep the camera
                // pitch.
                Vector3 lookDir = ___m_lookDir;
                if (!mount.IsFlying())
                {
                    lookDir.y = 0f;
                }
                lookDir.Normalize();
                if (movedir != Vector3.zero)
                {

                    if (runningMountsUseStamina.Value)
                    {

                        // Running out of stamina forces walking and flashes the stamina bar. The
                        // changed run value is also what the RPC below sends.
                        if (run && !__instance.HaveStamina())
                        {
                            Hud.instance.StaminaBarNoStaminaFlash();
                            run = false;
                        }


                        // Storing run here lets the CheckRun prefix charge stamina for it.
                        __instance.m_run = run;
                    }
                    // Converts input from camera space to world space: z goes along lookDir and x
                    // along Cross(up, lookDir), which points to its right. With lookDir (0,0,1),
                    // input (1,0,1) becomes world direction (1,0,1).
                    movedir = movedir.z * lookDir + movedir.x * Vector3.Cross(Vector3.up, lookDir);
                }
                if (Time.time - m_sendMountControlTime > 0.2f)
                {
                    m_sendMountControlTime = Time.time;
                    ZRoutedRpc.instance.InvokeRoutedRPC(mount.GetOwner(), "MountControl", new object[] { mount.GetZDOID(), movedir, run });
                }
                // Zeroing the ref direction keeps the attached player from trying to walk on its
                // own.
                movedir = Vector3.zero;
            }
        }
        /// <summary>
        /// Frees the seat the player held when dying so others can take it, and clears the local
        /// riding state.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private class Player_OnDeath_patch
        {
            private static void Prefix()
            {
                if (isMounted)
                {
                    isMounted = false;
                    ZDOMan.instance.GetZDO(mount.GetZDOID()).Set("rider", ZDOID.None);
                    mount = null;

                }
                if (isPassenger)
                {
                    isPassenger = false;
                    ZDOMan.instance.GetZDO(mount.GetZDOID()).Set("passenger", ZDOID.None);
                    mount = null;

                }
            }
        }

        /// <summary>
        /// Squashes the rider's capsule to height 0.75, centred at 1.475, but only when driving.
        /// Passengers and riders on other players keep their normal size.
        /// </summary>
        [HarmonyPatch(typeof(Player), "AttachStart")]
        private class Player_AttachStart_patch
        {
            private static Vector3 smushCenter = new Vector3(0f, 1.475f, 0f);
            private static float smushHeight = 0.75f;

            private static void Prefix(Player __instance)
            {
                if (isMounted)
                {
                    CapsuleCollider collider = __instance.m_collider;

                    collider.height = smushHeight;
                    collider.center = smushCenter;
                }
            }
        }

        /// <summary>
        /// Restores height 1.85 and centre 0.925 on every detach, whether or not the collider was
        /// shrunk. A passenger's collider is simply set to these same values.
        /// </summary>
        [HarmonyPatch(typeof(Player), "AttachStop")]
        private class Player_AttachStop_patch
        {
            private static Vector3 origCenter = new Vector3(0f, 0.925f, 0f);
            private static float origHeight = 1.85f;

            private static void Prefix(Player __instance)
            {
                CapsuleCollider collider = __instance.m_collider;

                collider.height = origHeight;
                collider.center = origCenter;
            }
        }



        #endregion
    }
}
