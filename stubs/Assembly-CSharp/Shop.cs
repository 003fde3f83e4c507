// Stand-in for the game's own classes: shop terminals and the endless mode.
using UnityEngine;
using UnityEngine.EventSystems;

public class ScreenZone : MonoBehaviour
{
    public bool touchMode;
}

public class ShopZone : ScreenZone
{
    public bool inUse;
    public bool forcedOff;

    public void TurnOn()
    {
        inUse = true;
    }

    public void TurnOff()
    {
        inUse = false;
    }
}

public class ShopCategory : MonoBehaviour
{
}

public class ShopButton : MonoBehaviour
{
    public bool failure;
    public bool deactivated;

    public void OnPointerClick(PointerEventData eventData)
    {
    }
}

public class VariationInfo : MonoBehaviour
{
    public void WeaponBought()
    {
    }
}

public class EndlessGrid : MonoBehaviour
{
    public void NextWave()
    {
    }
}

public class FinalCyberRank : MonoBehaviour
{
    public bool gameOver;

    public void Appear()
    {
    }
}
