// Stand-in for the game's own classes: singletons, subtitles and scene helper.
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    public static T Instance;

    protected virtual void Awake()
    {
        Instance = (T)this;
    }

    // A scene load that destroys the singleton leaves Instance null.
    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(Instance, this))
            Instance = null;
    }
}

public class SubtitleController : MonoSingleton<SubtitleController>
{
    public Transform container;

    protected override void Awake()
    {
        base.Awake();
        var go = new GameObject("Subtitles");
        go.transform.SetParent(transform, false);
        container = go.transform;
    }

    public void DisplaySubtitle(string caption, AudioSource source, bool ignoreSetting)
    {
        var go = new GameObject("Subtitle");
        go.transform.SetParent(container, false);
        var subtitle = go.AddComponent<Subtitle>();
        subtitle.text = caption;
        Debug.Log("Subtitle: " + caption);
    }

    public void NotifyHoldEnd(Subtitle subtitle)
    {
    }
}

public class Subtitle : MonoBehaviour
{
    private const float ShowSeconds = 4f;

    public string text;
    public bool isFadingIn = true;
    public bool isFadingOut;
    public float currentAlpha;
    public Subtitle nextInChain;

    private float hideAt;

    private void Awake()
    {
        hideAt = Time.time + ShowSeconds;
    }

    // Gone a few seconds of game time after it is shown, or once it starts fading out.
    private void Update()
    {
        if (isFadingOut || Time.time >= hideAt)
            Destroy(gameObject);
    }

    public void ContinueChain()
    {
    }
}

public class AudioMixerController : MonoSingleton<AudioMixerController>
{
    public AudioMixerGroup allGroup;
    public float sfxVolume = 1f;
}

public class NewMovement : MonoSingleton<NewMovement>
{
    public bool activated = true;
}

public class StatsManager : MonoSingleton<StatsManager>
{
    public int restarts;
    public int rankScore;

    public void StartTimer()
    {
    }

    public void SendInfo()
    {
    }
}

public class AssistController : MonoSingleton<AssistController>
{
    public bool cheatsEnabled;
}

public static class SceneHelper
{
    public static string CurrentScene => SceneManager.GetActiveScene().name;
}
