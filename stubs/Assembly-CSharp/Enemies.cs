// Stand-in for the game's own classes: enemies and bosses.
using UnityEngine;

public enum EnemyType
{
    Filth,
    Streetcleaner,
    Cerberus,
    HideousMass,
    Mindflayer,
    Drone,
    Stalker,
    Sisyphus,
    Turret,
    Idol,
    Ferryman,
    Gutterman,
    Guttertank,
    Deathcatcher,
    MaliciousFace,
    Swordsmachine,
    Leviathan,
    MirrorReaper,
    Minos,
    V2,
    Geryon,
    Wicked,
    Centaur,
    Virtue,
    Mannequin,
    Providence,
}

public class EnemyTarget
{
}

public class EnemyIdentifier : MonoBehaviour
{
    public EnemyType enemyType;
    public bool dead;
    public EnemyTarget target;

    private void Start()
    {
    }

    /// <summary>
    /// Death in this stub only sets dead and ignores fromExplosion, so the object and its other
    /// components stay as they were; the game's Death does more than set the flag.
    /// </summary>
    public void Death(bool fromExplosion)
    {
        dead = true;
    }
}

public class Enemy : MonoBehaviour
{
    public float health = 10f;
    public Enemy symbiote;
    public bool grounded = true;
    public bool limp;
}

public class ZombieMelee : MonoBehaviour
{
    public void Swing()
    {
    }

    public void JumpAttack()
    {
    }
}

public class Streetcleaner : MonoBehaviour
{
    public void StartFire()
    {
    }

    public void Dodge()
    {
    }

    public void DeflectShot()
    {
    }
}

public class StatueBoss : MonoBehaviour
{
    public bool enraged;

    public void Throw()
    {
    }

    public void Stomp()
    {
    }

    public void Tackle()
    {
    }

    public void Enrage()
    {
        enraged = true;
    }
}

public class Mass : MonoBehaviour
{
    public void ReadySpear()
    {
    }
}

public class Mindflayer : MonoBehaviour
{
    public SkinnedMeshRenderer smr;
    public Mesh maleMesh;
    public bool enraged;

    public void MeleeAttack()
    {
    }

    public void Enrage()
    {
        enraged = true;
    }
}

public class Drone : MonoBehaviour
{
    public bool isEnraged;

    public void Enrage()
    {
        isEnraged = true;
    }

    public void DodgeLaugh()
    {
    }
}

public class Stalker : MonoBehaviour
{
    public void Countdown()
    {
    }
}

public class Sisyphus : MonoBehaviour
{
    public void GotParried()
    {
    }
}

public class Turret : MonoBehaviour
{
    public Enemy mach;
    public bool lodged;

    // Set by the host or a test: whether the turret currently sees its target.
    public bool hasVision { get; set; }

    private void Awake()
    {
        mach = GetComponent<Enemy>();
    }

    private void Update()
    {
    }

    public void LodgeFoot()
    {
        lodged = true;
    }

    public void Shoot()
    {
    }

    public void Interrupt()
    {
    }

    public void Kick()
    {
    }
}

public class Idol : MonoBehaviour
{
    public EnemyIdentifier target;
    public EnemyIdentifier overrideTarget;

    public void ChangeTarget()
    {
    }
}

public class Ferryman : MonoBehaviour
{
    public bool inPhaseChange;

    public void GotParried()
    {
    }

    public void LightningBoltWindup()
    {
    }

    public void PhaseChange()
    {
        inPhaseChange = true;
    }
}

public class Gutterman : MonoBehaviour
{
    public void ShieldBash()
    {
    }

    public void ShieldBreak()
    {
    }

    public void GotParried()
    {
    }
}

public class Guttertank : MonoBehaviour
{
    public bool punchOnSpawn;
    public bool punchHit;

    private void Start()
    {
    }

    public void PrepRocket()
    {
    }

    public void Punch()
    {
        punchHit = false;
    }

    public void TargetBeenHit()
    {
        punchHit = true;
    }

    public void FallImpact()
    {
    }

    public void PunchStop()
    {
    }

    public void PlaceMine()
    {
    }
}

public class Deathcatcher : MonoBehaviour
{
    public void Opened()
    {
    }

    public void RespawnPuppets()
    {
    }
}

public class MaliciousFace : MonoBehaviour
{
    public bool isEnraged;

    public void Enrage()
    {
        isEnraged = true;
    }
}

public class SwordsMachine : MonoBehaviour
{
    public bool enraged;

    public void Combo()
    {
    }

    public void RunningSwing()
    {
    }

    public void SwordThrow()
    {
    }

    public void Enrage()
    {
        enraged = true;
    }

    public void EndFirstPhase()
    {
    }
}

public class EnemyShotgun : MonoBehaviour
{
    public void Fire()
    {
    }
}

public class LeviathanHead : MonoBehaviour
{
    public void Roar()
    {
    }
}

public class LeviathanController : MonoBehaviour
{
    public bool secondPhase;

    public void BeginMainPhase()
    {
        secondPhase = true;
    }
}

public class MirrorReaper : MonoBehaviour
{
    public bool inMirrorPhase;

    public void TeleportNow()
    {
        inMirrorPhase = true;
    }
}

public class MinosBoss : MonoBehaviour
{
    public void GotParried()
    {
    }

    public void PhaseChange()
    {
    }
}

public class MinosArm : MonoBehaviour
{
    public void SlamDown()
    {
    }

    public void SlamLeft()
    {
    }

    public void SlamRight()
    {
    }
}

public class Geryon : MonoBehaviour
{
    public bool secondPhase;

    private Enemy enemy;
    private float startHealth;

    private void Start()
    {
        enemy = GetComponent<Enemy>();
        if (enemy != null)
            startHealth = enemy.health;
    }

    // The second phase starts once health is down to half of what it was at Start.
    private void Update()
    {
        if (!secondPhase && enemy != null && enemy.health <= startHealth / 2f)
            secondPhase = true;
    }

    public void Stun()
    {
    }
}

public class Wicked : MonoBehaviour
{
}

public class V2 : MonoBehaviour
{
    public bool secondEncounter;
    public bool intro;
    public bool longIntro;
    public bool dead;
    public bool enraged;

    private void Start()
    {
    }

    public void KnockedOut(string triggerName)
    {
    }

    public void BeginEscape()
    {
    }

    public void Undie()
    {
    }

    public void Enrage()
    {
        enraged = true;
    }

    public void Enrage(string enrageName)
    {
        enraged = true;
    }

    public void InstaEnrage()
    {
        enraged = true;
    }
}
