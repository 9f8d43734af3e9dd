/*
 * Builds a small account panel with a close button, a status line and a Telegram sign-in button.
 * The status line shows whether TelegramLogin has a user. The static shown tracks the instance
 * last opened, and Open is read through it. Each frame, Escape closes an open panel and P toggles
 * it, unless a text field has focus.
 */
using Telegram.Login;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Garrito.Universe {
// "Мой аккаунт": sign-in through Telegram, approved by the universe's owner. While the panel is open the scene takes no other input.
public sealed class NativeAccount : MonoBehaviour {
    /// <summary>
    /// The instance whose panel was last opened; Open is true only while that panel is active in
    /// the hierarchy.
    /// </summary>
    static NativeAccount shown;
    public static bool SignedIn => TelegramLogin.User != null;
    public static bool Open => shown && shown.panel && shown.panel.activeInHierarchy;
    GameObject panel;
    Text status;

    public void Build(Transform parent, bool open) {
        var rect = NativeHubGlass.Box(parent, "Account", new Vector2(0, 0), new Vector2(420, 250), new Vector2(.5f, .5f));
        panel = rect.gameObject;
        NativeHubGlass.Label(rect, "МОЙ АККАУНТ", new Vector2(24, -22), new Vector2(300, 22), 11, NativeHubGlass.Accent);
        NativeHubGlass.Button(rect, "×", new Vector2(362, -16), new Vector2(40, 40), () => Close()).GetComponentInChildren<Text>().alignment = TextAnchor.MiddleCenter;
        status = NativeHubGlass.Label(rect, "", new Vector2(24, -58), new Vector2(372, 92), 16, new Color(.77f, .83f, .89f));
        NativeHubGlass.Button(rect, "Войти через Telegram", new Vector2(24, -176), new Vector2(372, 48), SignIn, true);
        // The status reflects only the sign-in state at build time; SignIn updates it later.
        status.text = SignedIn ? "Вход выполнен: " + TelegramLogin.User : "Вход не выполнен. Войди через Telegram, чтобы говорить с Nova.";
        panel.SetActive(open);
        if(open) shown = this;
    }

    public void Show() { if(!panel) return; panel.SetActive(true); shown = this; }
    void Close() { if(panel) panel.SetActive(false); }
    void SignIn() {
        // The callback rewrites the status line: a null user means access was not confirmed.
        TelegramLogin.Request(user => status.text = user != null ? "Вход выполнен: " + user : "Вход не подтверждён. Доступ подтверждает владелец вселенной.");
    }

    void Update() {
        if(!panel) return;
        // typing is true when the focused object has an InputField, so typing P into a field
        // doesn't toggle the panel.
        bool typing = EventSystem.current && EventSystem.current.currentSelectedGameObject && EventSystem.current.currentSelectedGameObject.activeInHierarchy && EventSystem.current.currentSelectedGameObject.GetComponent<InputField>();
        if(Open && Input.GetKeyDown(KeyCode.Escape)) Close();
        else if(!typing && Input.GetKeyDown(KeyCode.P)) { if(Open) Close(); else Show(); }
    }
}
}
