// Stand-in for the game's own classes: level scripts, triggers and items.
using UnityEngine;

public class BossHealthBar : MonoBehaviour
{
    public string bossName;

    private void OnEnable()
    {
    }
}

public class ObjectActivator : MonoBehaviour
{
    public void Activate(bool immediate)
    {
    }
}

public class HookPoint : MonoBehaviour
{
    public void SwitchPulled()
    {
    }
}

public class Countdown : MonoBehaviour
{
    public void ChangeTime(float newTime)
    {
    }
}

public class SlowMo : MonoBehaviour
{
    private void OnEnable()
    {
    }
}

public class MusicChanger : MonoBehaviour
{
    public void Change()
    {
    }
}

public class EnemySpawnRadius : MonoBehaviour
{
    public void SpawnEnemy()
    {
    }
}

public class MassAnimationReceiver : MonoBehaviour
{
    public bool fakeMass;
    public GameObject realMass;

    public void GroundBreak()
    {
    }

    public void SmallGroundBreak()
    {
    }
}

public class StatueFake : MonoBehaviour
{
    public bool quickSpawn;

    public void Activate()
    {
    }

    public void SlowStart()
    {
    }

    public void Done()
    {
    }
}

public class FerrymanFake : MonoBehaviour
{
    public GameObject realFerryman;
    public bool activated;

    public void CoinCatch()
    {
    }

    public void StartFight()
    {
        if (realFerryman != null)
            realFerryman.SetActive(true);
    }
}

public class CutsceneSkip : MonoBehaviour
{
    public bool waitingForInput;

    private void Start()
    {
        waitingForInput = true;
    }

    // A left click skips the cutscene.
    private void LateUpdate()
    {
        if (waitingForInput && Input.GetMouseButtonDown(0))
            waitingForInput = false;
    }
}

public class OnLevelStart : MonoBehaviour
{
    public bool activated;

    public void StartLevel()
    {
        activated = true;
    }
}

public class Door : MonoBehaviour
{
    public bool open;

    public void Open()
    {
        open = true;
    }
}

public class FinalDoor : MonoBehaviour
{
    public bool opened;
    public bool aboutToOpen;

    public void Open()
    {
        aboutToOpen = true;
        opened = true;
    }
}

public enum ItemType
{
    SkullBlue,
    SkullRed,
}

public class ItemIdentifier : MonoBehaviour
{
    public ItemType itemType;

    public void PickUp()
    {
    }
}

public class ItemPlaceZone : MonoBehaviour
{
    public ItemType acceptedItemType;
    public GameObject[] deactivateOnSuccess;

    // The final check (not prelim) with an accepted item under the zone switches its objects off.
    public void CheckItem(bool prelim)
    {
        if (prelim)
            return;
        var item = GetComponentInChildren<ItemIdentifier>();
        if (item == null || item.itemType != acceptedItemType || deactivateOnSuccess == null)
            return;
        foreach (var target in deactivateOnSuccess)
        {
            if (target != null)
                target.SetActive(false);
        }
    }
}
