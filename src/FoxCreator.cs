/*
 * Adds a "Species" row to Valheim's new-character panel by cloning the game's Sex row, using two
 * Harmony postfixes on FejdStartup. Each time a new character is started, AfterCharacterNew finds
 * the cloned panel or builds it, then resets the choice to Viking. Picking a toggle calls SetFox,
 * which records the species on the preview player and shows or hides the fox model. SetFox also
 * fades the game's appearance rows, shows the fox details text and rewires gamepad navigation
 * around whichever rows remain. AfterPreviewLoaded shows the fox model again whenever the game
 * rebuilds the preview for a fox profile.
 */
using GUIFramework;
using HarmonyLib;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValheimFox;

internal sealed class FoxCreator : MonoBehaviour
{
    private const string PanelName = "ValheimFoxSpecies";

    private FejdStartup menu;
    private Toggle viking;
    private Toggle fox;
    private Toggle originalMale;
    private Toggle originalFemale;
    private TMP_Text details;
    private readonly List<CanvasGroup> appearance = new List<CanvasGroup>();

    /// <summary>
    /// Both patches are postfixes, so the game's own panel setup and preview player already exist
    /// when these handlers run.
    /// </summary>
    internal static void Initialize(Harmony patches)
    {
        patches.Patch(AccessTools.Method(typeof(FejdStartup), "OnCharacterNew"), postfix: new HarmonyMethod(typeof(FoxCreator), nameof(AfterCharacterNew)));
        patches.Patch(AccessTools.Method(typeof(FejdStartup), "SetupCharacterPreview"), postfix: new HarmonyMethod(typeof(FoxCreator), nameof(AfterPreviewLoaded)));
    }

    private static void AfterCharacterNew(FejdStartup __instance)
    {
        var panel = __instance.m_newCharacterPanel.transform.Find("CusomizationPanel");
        if (!panel)
        {
            Debug.LogWarning("Valheim Fox could not find the character creator's appearance panel.");
            return;
        }

        // The row is built once, then found again by its child name on later visits, so Build runs
        // only when no such child carrying FoxCreator exists.
        var choice = panel.Find(PanelName)?.GetComponent<FoxCreator>();
        if (!choice)
        {
            var originalSex = panel.Find("SexPanel") as RectTransform;
            if (!originalSex)
            {
                Debug.LogWarning("Valheim Fox could not find the character creator's selection controls.");
                return;
            }

            // Cloning the Sex row brings along its title, its two toggles and its layout, which
            // Build then relabels and rewires.
            choice = Instantiate(originalSex.gameObject, panel, false).AddComponent<FoxCreator>();
            choice.name = PanelName;
            choice.Build(__instance, originalSex);
        }

        // Starting another character on a fox must reset the menu and the player.
        choice.viking.SetIsOnWithoutNotify(true);
        choice.fox.SetIsOnWithoutNotify(false);
        // SetIsOnWithoutNotify fires no listener, so SetFox is called directly; it does nothing if
        // the preview player is missing or the panel is inactive.
        choice.SetFox(false);

        if (ZInput.IsGamepadActive())
        {
            choice.viking.Select();
        }
    }

    /// <summary>
    /// __0 is the profile passed to SetupCharacterPreview; the fox model is shown again only when a
    /// profile was given and Plugin.IsFoxCharacter says the rebuilt preview player is a fox.
    /// </summary>
    private static void AfterPreviewLoaded(FejdStartup __instance, PlayerProfile __0)
    {
        var preview = __instance.GetPreviewPlayer();
        if (__0 != null && preview && Plugin.IsFoxCharacter(preview))
        {
            FoxMenuPreview.Show(preview, true);
        }
    }

    private void Build(FejdStartup owner, RectTransform original)
    {
        menu = owner;
        var root = (RectTransform)transform;
        var parent = root.parent;

        // Reuse the height and width of Valheim's Sex row, placed above it.
        root.anchorMin = root.anchorMax = new Vector2(0.5f, 1f);
        root.pivot = new Vector2(0.5f, 0f);
        root.sizeDelta = original.rect.size;
        // With a top-centre anchor and a bottom pivot, the row's lower edge sits 15 units above
        // the top of the customization panel.
        root.anchoredPosition = new Vector2(0f, 15f);

        // Mirror the original panel's background shader, material, and border.
        var background = Instantiate(parent.Find("bkg").gameObject, root, false);
        background.name = "Background";
        background.transform.SetAsFirstSibling();
        var backgroundRect = (RectTransform)background.transform;
        backgroundRect.anchorMin = Vector2.zero;
        backgroundRect.anchorMax = Vector2.one;
        // The background reaches 17 units past each side of the row and is inset by 1 unit at the
        // top and bottom.
        backgroundRect.offsetMin = new Vector2(-17f, 1f);
        backgroundRect.offsetMax = new Vector2(17f, -1f);

        var title = root.Find("Sex").GetComponent<TMP_Text>();
        title.text = "Species";

        // The cloned toggles become Viking and Fox, while the game's own Male and Female toggles
        // are kept for navigation.
        viking = root.Find("MaleToggle").GetComponent<Toggle>();
        fox = root.Find("FemaleToggle").GetComponent<Toggle>();
        originalMale = original.Find("MaleToggle").GetComponent<Toggle>();
        originalFemale = original.Find("FemaleToggle").GetComponent<Toggle>();

        // Putting both toggles in one group means selecting one clears the other.
        var group = GetComponent<ToggleGroup>() ?? gameObject.AddComponent<ToggleGroup>();
        BindToggle(viking, "Viking", group, false);
        BindToggle(fox, "Fox", group, true);

        // A CanvasGroup lets SetFox hide these rows without deactivating them. Any path that is
        // not found is skipped.
        foreach (var path in new[]
        {
            "SexPanel",
            "SkinPanel",
            "HairPanel",
            "BeardPanel",
        })
        {
            var target = parent.Find(path);
            if (target)
            {
                appearance.Add(target.gameObject.AddComponent<CanvasGroup>());
            }
        }

        // The clone inherits the title's font. It is parented to the customization panel and
        // stretched over it with 12 and 10 unit margins, and stays visible only while Fox is
        // chosen.
        details = Instantiate(title.gameObject, parent, false).GetComponent<TMP_Text>();
        details.name = "ValheimFoxSpeciesDetails";
        details.text = """
            <color=#ffb02d>Fox</color>

            Smaller hitbox
            15% faster sprint
            20% less sprint stamina
            225 base carry weight
            Piercing bite upgrades

            Permanent choice.
            Fox form in solo worlds.
            """;
        details.color = Color.white;
        details.fontSize = 20f;
        details.alignment = TextAlignmentOptions.Center;
        details.raycastTarget = false;
        var detailsRect = details.rectTransform;
        detailsRect.anchorMin = Vector2.zero;
        detailsRect.anchorMax = Vector2.one;
        detailsRect.offsetMin = new Vector2(12f, 10f);
        detailsRect.offsetMax = new Vector2(-12f, -10f);
    }

    private void BindToggle(Toggle toggle, string title, ToggleGroup group, bool isFox)
    {
        toggle.name = title;
        toggle.transform.Find("Label").GetComponent<TMP_Text>().text = title;
        // Replacing the event drops the listeners copied from the Sex toggles, so these clicks no
        // longer reach the game's sex selection.
        toggle.onValueChanged = new Toggle.ToggleEvent();
        toggle.group = group;
        toggle.onValueChanged.AddListener(selected =>
        {
            // Only the toggle that turns on acts. The group also switches the other toggle off,
            // and that event would otherwise call SetFox with the opposite value.
            if (selected)
            {
                SetFox(isFox);
            }
        });
    }

    private void SetFox(bool showFox)
    {
        var player = menu.GetPreviewPlayer();
        if (!player || !menu.m_newCharacterPanel.activeInHierarchy)
        {
            return;
        }

        Plugin.SetSpeciesForNewCharacter(player, showFox);
        FoxMenuPreview.Show(player, showFox);

        foreach (var group in appearance)
        {
            // Zero alpha, no interaction and no raycasts hide the appearance rows while keeping
            // their layout space.
            group.alpha = showFox ? 0f : 1f;
            group.interactable = !showFox;
            group.blocksRaycasts = !showFox;
        }
        details.gameObject.SetActive(showFox);
        UpdateNavigation(showFox);
    }

    /// <summary>
    /// While Fox is chosen, Down from either species toggle skips the hidden rows and goes to the
    /// name field. Otherwise it goes to the matching Male or Female toggle, and Up from those
    /// controls leads back.
    /// </summary>
    private void UpdateNavigation(bool showFox)
    {
        var name = menu.m_csNewCharacterName;

        var vikingNavigation = viking.navigation;
        vikingNavigation.selectOnUp = null;
        vikingNavigation.selectOnLeft = null;
        vikingNavigation.selectOnRight = fox;
        vikingNavigation.selectOnDown = showFox ? name : originalMale;
        viking.navigation = vikingNavigation;

        var foxNavigation = fox.navigation;
        foxNavigation.selectOnUp = null;
        foxNavigation.selectOnRight = null;
        foxNavigation.selectOnLeft = viking;
        foxNavigation.selectOnDown = showFox ? name : originalFemale;
        fox.navigation = foxNavigation;

        SetUpNavigation(originalMale, viking);
        SetUpNavigation(originalFemale, fox);
        SetUpNavigation(name, showFox ? fox : viking);
    }

    /// <summary>
    /// Navigation is a struct, so it is copied, changed and written back.
    /// </summary>
    private static void SetUpNavigation(Selectable control, Selectable up)
    {
        var navigation = control.navigation;
        navigation.selectOnUp = up;
        control.navigation = navigation;
    }
}
