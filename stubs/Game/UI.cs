// Stand-in for the game's input, text and screen services (global namespace): button bindings over
// the engine's keys, the localization table, the centre message line, the camera and the start
// screen's connection-error panel.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> Bindings = new Dictionary<string, KeyCode>
    {
        ["Use"] = KeyCode.E,
        ["Attack"] = KeyCode.Mouse0,
        ["SecondaryAttack"] = KeyCode.Mouse1
    };

    public static bool GetButton(string name) => Bindings.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => Bindings.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    public static string GetBoundKeyString(string name) => Bindings.TryGetValue(name, out KeyCode key) ? key.ToString() : name;
}

public class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => m_instance ??= new Localization();

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Replaces each $word by its translation and each $KEY_button by the key bound to it.</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$([A-Za-z0-9_]+)", m =>
        {
            string word = m.Groups[1].Value;
            if (word.StartsWith("KEY_")) return ZInput.GetBoundKeyString(word.Substring(4));
            // A word with no translation stays as written, $ included; the game's Localization
            // shows it in square brackets instead.
            return m_translations.TryGetValue(word, out string translated) ? translated : m.Value;
        });
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    private void Awake() => instance = this;

    /// <summary>
    /// Every argument but the text is ignored and nothing is drawn; the text is only added to
    /// m_messages, where the game's MessageHud shows it on screen in the place its type names.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool priority = false, bool showNow = true) =>
        m_messages.Add(text);
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_connectionFailedPanel;
    public TMP_Text m_connectionFailedError;

    private void Awake()
    {
        instance = this;
        m_connectionFailedPanel = new GameObject("ConnectionFailed");
        m_connectionFailedPanel.SetActive(false);
        m_connectionFailedError = m_connectionFailedPanel.AddComponent<TMP_Text>();
    }

    private void Update()
    {
        ZNet.ConnectionStatus status = ZNet.GetConnectionStatus();
        if (status >= ZNet.ConnectionStatus.ErrorVersion && !m_connectionFailedPanel.activeSelf)
            ShowConnectError();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError()
    {
        m_connectionFailedPanel.SetActive(true);
        m_connectionFailedError.text = "Connection failed: " + ZNet.GetConnectionStatus();
    }
}
