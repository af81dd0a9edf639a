// Stand-in for Valheim's game code (assembly_valheim): networking, creatures, taming and the
// player, as far as Mount Up calls them. One process is both server and client: every routed
// RPC runs here, from the local peer.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Game : MonoBehaviour
{
    /// <summary>
    /// This is empty, unlike the game's Game.Start, which does the game's start-up work.
    /// </summary>
    private void Start()
    {
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) => handlers[name] = f;
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) => handlers[name] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (handlers.TryGetValue(methodName, out Delegate handler))
        {
            handler.DynamicInvoke(parameters.Prepend(ZDOMan.instance.m_sessionID).ToArray());
        }
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;
    public override string ToString() => $"{UserID}:{ID}";
}

public class ZDO
{
    private readonly Dictionary<string, ZDOID> zdoids = new Dictionary<string, ZDOID>();
    public ZDOID m_uid;
    public long m_owner;

    public long GetOwner() => m_owner;
    public void Set(string name, ZDOID id) => zdoids[name] = id;
    public ZDOID GetZDOID(string name) => zdoids.TryGetValue(name, out ZDOID id) ? id : ZDOID.None;
}

public class ZDOMan
{
    public static ZDOMan instance;
    public readonly long m_sessionID;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private uint nextUid = 1;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public ZDO CreateNewZDO()
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(m_sessionID, nextUid++), m_owner = m_sessionID };
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
}

public class ZNetScene
{
    public static ZNetScene instance;
    private readonly Dictionary<ZDOID, ZNetView> instances = new Dictionary<ZDOID, ZNetView>();

    public ZNetScene()
    {
        instance = this;
    }

    public void AddInstance(ZDO zdo, ZNetView nview) => instances[zdo.m_uid] = nview;
    public GameObject FindInstance(ZDOID id) => instances.TryGetValue(id, out ZNetView nview) && nview ? nview.gameObject : null;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO();
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
}

public class Character : MonoBehaviour
{
    public string m_name;
    public int m_level = 1;
    public bool m_tamed;
    public bool m_flying;
    public ZNetView m_nview;
    public CapsuleCollider m_collider;
    public SEMan m_seman = new SEMan();
    public bool m_run;
    public Vector3 m_lookDir = Vector3.forward;
    public Vector3 m_moveDir;
    public float m_lastJumpTime = -1f;
    private GameObject m_visual;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<CapsuleCollider>();
        for (int i = 0; i < transform.childCount; i++)
        {
            m_visual = transform.GetChild(i).name == "Visual" ? transform.GetChild(i).gameObject : m_visual;
        }
    }

    public GameObject GetVisual() => m_visual;
    public int GetLevel() => m_level;
    public bool IsTamed() => m_tamed;
    public string GetHoverName() => m_name;
    public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;
    public long GetOwner() => m_nview.GetZDO().GetOwner();
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public bool IsFlying() => m_flying;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void Jump() => m_lastJumpTime = Time.time;

    // The game turns the body over a few frames; here it faces the new way at once.
    public void SetLookDir(Vector3 dir)
    {
        m_lookDir = dir;
        if (dir != Vector3.zero)
        {
            transform.rotation = Quaternion.LookRotation(dir);
        }
    }

    public virtual void AttachStart(Transform attachPoint, bool hideWeapons, bool isBed, string attachAnimation, Vector3 detachOffset)
    {
    }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    private static readonly List<Player> s_players = new List<Player>();
    public float m_lastHoverInteractTime;
    public bool m_attack;
    public float m_stamina = 100f;
    public Transform m_attachPoint;
    private bool m_attached;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    public static List<Player> GetAllPlayers() => s_players;

    // The game hands the interaction to what the player looks at.
    public void Interact(GameObject go, bool hold)
    {
        Tameable tameable = go.GetComponentInParent<Tameable>();
        if (tameable)
        {
            m_lastHoverInteractTime = Time.time;
            tameable.Interact(this, hold);
        }
    }

    public override void AttachStart(Transform attachPoint, bool hideWeapons, bool isBed, string attachAnimation, Vector3 detachOffset)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        // The player is placed only once here, while the game keeps an attached player on the
        // attach point every frame.
        transform.position = attachPoint.position;
        transform.rotation = attachPoint.rotation;
    }

    /// <summary>
    /// The player stays where it is, while the game's AttachStop moves the player out by the detach
    /// offset, which this stub's AttachStart drops.
    /// </summary>
    public void AttachStop()
    {
        m_attached = false;
        m_attachPoint = null;
    }

    public bool IsAttached() => m_attached;
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public void UseStamina(float v) => m_stamina = Math.Max(0f, m_stamina - v);
    /// <summary>
    /// This ignores dt and spends no stamina, unlike the game's Player.CheckRun, which drains
    /// stamina by dt while running, so m_stamina stays at 100 here.
    /// </summary>
    public bool CheckRun(Vector3 moveDir, float dt) => m_run && moveDir != Vector3.zero && HaveStamina();

    public void OnDeath()
    {
        AttachStop();
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun)
    {
        if (IsAttached() && (movedir != Vector3.zero || attack || secondaryAttack || block || blockHold || jump || crouch))
        {
            AttachStop();
        }
        m_moveDir = movedir;
        m_run = run;
        m_attack = attack;
    }
}

public class Tameable : MonoBehaviour
{
    private ZNetView m_nview;
    private Character m_character;
    public float m_lastPetTime = -1000f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    // The game's own interaction: a tamed creature is petted, at most once a second.
    public bool Interact(Humanoid user, bool hold)
    {
        // The game's Tameable.Interact also makes a commandable creature follow or stay, while
        // this stub only pets.
        if (hold || !m_nview.IsValid() || !m_character.IsTamed() || Time.time - m_lastPetTime < 1f)
        {
            return false;
        }
        m_lastPetTime = Time.time;
        Debug.Log($"{user.GetHoverName()} pets {m_character.GetHoverName()}");
        return true;
    }
}

public class LevelEffects : MonoBehaviour
{
    /// <summary>
    /// Nothing reads this list here, unlike the game's LevelEffects, which scales the visual by the
    /// setup for the creature's level when it is above 1.
    /// </summary>
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();

    public class LevelSetup
    {
        public float m_scale = 1f;
    }
}

public class BaseAI : MonoBehaviour
{
    public bool m_smoothMovement = true;
    public float m_moveMinAngle = 10f;
    public float m_jumpInterval;
    public bool m_patrol;
    public Vector3 m_patrolPoint;

    public void SetPatrolPoint()
    {
        m_patrol = true;
        m_patrolPoint = transform.position;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public int m_noStaminaFlashes;

    private void Awake()
    {
        instance = this;
    }

    public void StaminaBarNoStaminaFlash() => m_noStaminaFlashes++;
}

// No status effects run here, so none changes the drain.
public class SEMan
{
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain)
    {
    }
}
