// A stand-in for the host game: the start screen with its new-character panel, the profiles it
// saves, and the running game that holds the current profile.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GUIFramework
{
    public class GuiInputField : TMP_InputField { }
}

public class PlayerProfile
{
    private readonly string m_playerName;
    private Dictionary<string, string> m_customData = new();

    public PlayerProfile(string name) => m_playerName = name;
    public void SavePlayerData(Player player) => m_customData = new Dictionary<string, string>(player.m_customData);

    public void LoadPlayerData(Player player)
    {
        player.m_customData.Clear();
        foreach (var (key, value) in m_customData) player.m_customData[key] = value;
    }

    private static string PathOf(string name) => Path.Combine(World.saveFolder, name + ".fch");

    /// <summary>Writes the profile's data to its file in the save folder; throws when it can't.</summary>
    public void Save() => File.WriteAllLines(PathOf(m_playerName), m_customData.Select(pair => pair.Key + "\t" + pair.Value));

    public static PlayerProfile Load(string name) => new(name)
    {
        m_customData = File.ReadAllLines(PathOf(name)).Select(line => line.Split('\t', 2)).ToDictionary(pair => pair[0], pair => pair[1]),
    };
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private static PlayerProfile m_profile;

    private void Awake() => instance = this;
    /// <summary>The profile the next world is played with.</summary>
    public static void SetProfile(PlayerProfile profile) => m_profile = profile;
    public PlayerProfile GetPlayerProfile() => m_profile;

    public void SavePlayerProfile(bool setLogoutPoint)
    {
        m_profile.SavePlayerData(Player.m_localPlayer);
        m_profile.Save();
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_newCharacterPanel;
    public GuiInputField m_csNewCharacterName;
    private Player m_playerInstance;

    private void Awake()
    {
        instance = this;
        m_newCharacterPanel = Panel("NewCharacterPanel", transform, new Vector2(1920f, 1080f)).gameObject;
        var customization = Panel("CusomizationPanel", m_newCharacterPanel.transform, new Vector2(400f, 520f));
        Panel("bkg", customization, new Vector2(400f, 520f));
        var sex = Panel("SexPanel", customization, new Vector2(300f, 70f));
        Text("Sex", sex, "Sex");
        var group = sex.gameObject.AddComponent<ToggleGroup>();
        Toggle("MaleToggle", sex, "Male", group).SetIsOnWithoutNotify(true);
        Toggle("FemaleToggle", sex, "Female", group);
        foreach (var name in new[] { "SkinPanel", "HairPanel", "BeardPanel" }) Panel(name, customization, new Vector2(300f, 90f));
        m_csNewCharacterName = Panel("NameField", m_newCharacterPanel.transform, new Vector2(300f, 40f)).gameObject.AddComponent<GuiInputField>();
        m_newCharacterPanel.SetActive(false);
    }

    private static RectTransform Panel(string name, Transform parent, Vector2 size)
    {
        var panel = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        panel.SetParent(parent, false);
        panel.sizeDelta = size;
        return panel;
    }

    private static TMP_Text Text(string name, Transform parent, string text)
    {
        var label = Panel(name, parent, new Vector2(200f, 30f)).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    private static Toggle Toggle(string name, Transform parent, string label, ToggleGroup group)
    {
        var toggle = Panel(name, parent, new Vector2(140f, 40f)).gameObject.AddComponent<Toggle>();
        Text("Label", toggle.transform, label);
        toggle.group = group;
        return toggle;
    }

    /// <summary>The start screen's New character button.</summary>
    public void NewCharacter() => OnCharacterNew();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCharacterNew()
    {
        m_newCharacterPanel.SetActive(true);
        m_csNewCharacterName.text = "";
        SetupCharacterPreview(null);
    }

    /// <summary>Shows a fresh preview player, with the profile's data when one is given.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupCharacterPreview(PlayerProfile profile)
    {
        if (m_playerInstance) Destroy(m_playerInstance.gameObject);
        m_playerInstance = Instantiate(ZNetScene.instance.GetPrefab("Player"), transform, false).GetComponent<Player>();
        profile?.LoadPlayerData(m_playerInstance);
    }

    public Player GetPreviewPlayer() => m_playerInstance;

    /// <summary>
    /// The new-character panel's Create button: saves a profile of the preview player under the
    /// typed name, then shows it as the selected character.
    /// </summary>
    public PlayerProfile CreateCharacter()
    {
        var profile = new PlayerProfile(m_csNewCharacterName.text);
        profile.SavePlayerData(m_playerInstance);
        profile.Save();
        m_newCharacterPanel.SetActive(false);
        SelectCharacter(profile);
        return profile;
    }

    /// <summary>Picking a saved character on the start screen shows its preview.</summary>
    public void SelectCharacter(PlayerProfile profile) => SetupCharacterPreview(profile);
}
