// Stand-in for the game's own assembly (Assembly-CSharp): the HUD, which keeps what it was told to show so tests can read it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    public GameObject HUDContainer;
    public Image holdInteractionFillAmount, holdingTwoHandedItem;
    public CanvasGroup holdInteractionCanvasGroup;
    public TextMeshProUGUI[] controlTipLines;
    public TextMeshProUGUI weightCounter;
    public Volume insanityScreenFilter;
    public float cadaverFilter;
    public AudioLowPassFilter audioListenerLowPass;
    public Animator gasHelmetAnimator, gameOverAnimator;

    // What was shown: every tip in order, the current control tips.
    public readonly List<(string header, string body)> tips = new List<(string, string)>();
    public string[] controlTips = new string[0];

    private void Awake() => Instance = this;

    private void Update() => SetScreenFilters();

    // Fear clouds the view as the local player's insanity builds up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetScreenFilters()
    {
        PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me == null || insanityScreenFilter == null) return;
        insanityScreenFilter.weight = me.isPlayerDead ? 0f : Mathf.Clamp01(me.insanityLevel / me.maxInsanityLevel);
    }

    /// <summary>
    /// This stub only records the header and body and ignores the other arguments, where the game
    /// shows the tip on screen.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        tips.Add((headerText, bodyText));

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        controlTips = allLines != null ? (string[])allLines.Clone() : new string[0];
        for (int i = 0; i < controlTipLines.Length; i++) controlTipLines[i].text = i < controlTips.Length ? controlTips[i] : "";
    }

    public void ClearControlTips() => ChangeControlTipMultiple(null);

    /// <summary>
    /// These HUD effects do nothing in this stub, where the game redraws the health display, cracks
    /// the visor and shakes the camera.
    /// </summary>
    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }

    public void SetCracksOnVisor(float playerHealth) { }

    public void ShakeCamera(ScreenShakeType shakeType) { }

    public void HideHUD(bool hide)
    {
        if (HUDContainer != null) HUDContainer.SetActive(!hide);
    }

    public void RemoveSpectateUI() { }

    public void UpdateBoxesSpectateUI() { }
}
