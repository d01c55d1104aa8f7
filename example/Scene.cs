/*
 * Builds the GUI tree, the main camera, the localisation object and the fireb component, then
 * drives fireb by the same messages the scene's buttons send. The constructor clears the engine's
 * scene, creates every window hidden and the list and name-field parts shown, and runs the loop
 * until idle. Send also runs the loop until idle after each message, so any database requests and
 * coroutines it starts have finished when it returns. Type, Shown and Screen set or read the GUI
 * tree by path, and they are what the example and the tests use to watch the result.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;

// The host's part: builds the scene that fireb looks up, as the game's scene holds it, and runs it.
public class Scene
{
    public readonly GameObject gui;
    public readonly camera_control cam;
    public readonly fireb fireb;

    public Scene()
    {
        // Clears objects, pending Start calls and coroutines left by an earlier scene, so that tag
        // lookups cannot find a stale object.
        EngineLoop.NewScene();
        gui = new GameObject("GUI") { tag = "GUI" };
        // The mech list starts hidden while its own parts are shown, so it appears only once its
        // parent is switched on.
        var mechs = Add(gui, "users_mechs", false);
        Add(mechs, "left", true);
        Add(mechs, "right", true);
        var scroll = Add(mechs, "scroll", true);
        scroll.AddComponent<ScrollRect>();
        Add(scroll, "buttons", true);
        foreach (var window in new[] { "connect_error", "loading_splash", "aready_rate", "sended", "name_already", "mech_load_error", "ban_mess", "no_buildings_mess" })
            Add(gui, window, false);
        Add(Add(Add(gui, "sender_nick", true), "Panel", true), "name", true).AddComponent<InputField>();

        // This button template is a root object outside GUI, so Screen never prints it; fireb gets
        // it through user_button.
        var button = new GameObject("user_button");
        foreach (var text in new[] { "name", "rait", "creator" }) Add(button, text, true).AddComponent<Text>();
        Add(Add(button, "img", true), "data", true).AddComponent<Text>();
        Add(button, "Image", true).AddComponent<Image>();

        // AddComponent runs each Awake at once, so camera_control creates the saves1 folder and
        // localise reads language.txt here, before fireb exists.
        cam = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<camera_control>();
        new GameObject("localize") { tag = "localize" }.AddComponent<localise>();
        fireb = new GameObject("fireb").AddComponent<fireb>();
        fireb.user_button = button;
        fireb.tr_err = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        // Runs every Start method, and then every coroutine and queued database request those
        // start.
        EngineLoop.RunUntilIdle();
    }

    static GameObject Add(GameObject parent, string name, bool shown)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        child.SetActive(shown);
        return child;
    }

    // as the scene's buttons send it; then the scene runs until nothing is pending
    public void Send(string message, string argument = null)
    {
        // The argument reaches the method only if the method takes a parameter; a message with no
        // receiver prints an error and does nothing.
        fireb.gameObject.SendMessage(message, argument, SendMessageOptions.RequireReceiver);
        EngineLoop.RunUntilIdle();
    }

    /// <summary>
    /// Find also matches inactive objects, so text can be typed while the sender window is hidden.
    /// </summary>
    public void Type(string text) => gui.transform.Find("sender_nick/Panel/name").GetComponent<InputField>().text = text;

    /// <summary>
    /// Reads only the object's own flag, so a child of a hidden parent can still report true.
    /// </summary>
    public bool Shown(string path) => gui.transform.Find(path).gameObject.activeSelf;

    // every shown object under GUI, with its text, and each list button's icon
    public string Screen() => Screen(gui.transform, "", new StringBuilder()).ToString();

    /// <summary>
    /// A hidden object is skipped together with its whole subtree. For the fresh scene this gives
    /// "sender_nick", "  Panel" and "    name: ", because the field's empty text is still printed.
    /// </summary>
    StringBuilder Screen(Transform parent, string indent, StringBuilder screen)
    {
        foreach (Transform child in parent)
        {
            var go = child.gameObject;
            if (!go.activeSelf) continue;
            screen.Append(indent).Append(go.name);
            var text = go.GetComponent<Text>()?.text ?? go.GetComponent<InputField>()?.text;
            if (text != null) screen.Append(": ").Append(text);
            var icon = go.GetComponent<Image>()?.sprite?.texture;
            // Compares by reference, so only fireb's own error texture prints as tr_err.
            if (icon != null) screen.Append(icon == fireb.tr_err ? ": tr_err" : ": icon of " + icon.GetRawTextureData().Length + " bytes");
            Screen(child, indent + "  ", screen.AppendLine());
        }
        return screen;
    }
}
