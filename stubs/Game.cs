// Stand-in for the game's own classes, which can't be had here: a spawner with a few mob types, mobs
// that walk to the player and hit it, the player, its look and its weapon. Only what the plug-in,
// the example host and the tests call. Look, Use, HandleDamage and OnKill are never inlined, so the
// plug-in's Harmony patches take hold on every call.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MobSpawner : MonoBehaviour
{
    public static MobSpawner Instance;
    public readonly string[] mobTypes = { "Slime", "Goblin", "Wolf" };
    readonly int[] mobHp = { 30, 60, 45 };

    void Awake() { Instance = this; }

    public HitableMob Spawn(string type, Vector3 position)
    {
        GameObject go = new GameObject(type);
        go.transform.position = position;
        HitableMob mob = go.AddComponent<HitableMob>();
        mob.hp = mobHp[System.Array.IndexOf(mobTypes, type)];
        return mob;
    }
}

public class HitableMob : MonoBehaviour
{
    public int hp;
    const float Speed = 4f;
    const float Reach = 1.5f;
    float attackWait;

    public void Damage(int damage)
    {
        hp -= damage;
        if (hp <= 0) OnKill();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnKill()
    {
        new GameObject("Drop").AddComponent<DroppedItem>().transform.position = transform.position;
        Destroy(gameObject);
    }

    void Update()
    {
        PlayerStatus player = PlayerStatus.Instance;
        Vector3 to = player.transform.position - transform.position;
        float distance = to.magnitude;
        attackWait -= Time.deltaTime;
        if (distance > Reach)
        {
            transform.position += to.normalized * Mathf.Min(Speed * Time.deltaTime, distance - Reach);
        }
        else if (attackWait <= 0f)
        {
            attackWait = 1f;
            player.HandleDamage(5);
        }
    }
}

public class DroppedItem : MonoBehaviour { }

public class PlayerStatus : MonoBehaviour
{
    public static PlayerStatus Instance;
    public int hp = 100;

    void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDamage(int damage) { hp -= damage; }
}

public class PlayerInput : MonoBehaviour
{
    public Transform playerCam;

    void Awake() { playerCam = new GameObject("Camera").transform; }

    void Update() { Look(); }

    /// <summary>Points the camera where the player faces.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Look()
    {
        playerCam.position = transform.position;
        playerCam.forward = transform.forward;
    }
}

public class UseInventory : MonoBehaviour
{
    public static UseInventory Instance;
    /// <summary>The held weapon's damage per hit.</summary>
    public int weaponDamage = 10;
    const float Reach = 3f;
    float swingWait;

    void Awake() { Instance = this; }

    void Update()
    {
        swingWait -= Time.deltaTime;
        if (Input.GetMouseButton(0) && swingWait <= 0f)
        {
            swingWait = 0.5f;
            Use();
        }
    }

    /// <summary>Hits the nearest mob in reach that the camera faces.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Use()
    {
        Transform cam = GetComponent<PlayerInput>().playerCam;
        HitableMob target = FindObjectsOfType<HitableMob>()
            .Where(m => Vector3.Distance(m.transform.position, cam.position) <= Reach
                && Vector3.Dot((m.transform.position - cam.position).normalized, cam.forward) > 0.7f)
            .OrderBy(m => Vector3.Distance(m.transform.position, cam.position))
            .FirstOrDefault();
        if (target != null) target.Damage(weaponDamage);
    }
}
