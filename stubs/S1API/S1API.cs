// Stand-in for S1API: phone apps on the game's phone, the UI factory and the event helper.
using System;
using System.Linq;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace S1API.PhoneApp
{
    public abstract class PhoneApp
    {
        static readonly System.Collections.Generic.List<PhoneApp> Apps = new();
        GameObject _container;

        protected abstract string AppName { get; }
        protected abstract string AppTitle { get; }
        protected abstract string IconLabel { get; }
        protected abstract string IconFileName { get; }
        protected virtual Sprite IconSprite => null;
        protected virtual void OnCreated() { }
        protected abstract void OnCreatedUI(GameObject container);

        public bool IsOpen() => _container != null && _container.activeSelf;

        // On the scene "Main": each app in the loaded assemblies gets its screen, hidden, and an icon on the
        // phone's home screen that opens it.
        internal static void CreateAll(Transform phone, Transform home)
        {
            var types = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                .Where(t => t.IsSubclassOf(typeof(PhoneApp)) && !t.IsAbstract);
            Apps.Clear();
            int n = 0;
            foreach (var type in types)
            {
                var app = (PhoneApp)Activator.CreateInstance(type);
                Apps.Add(app);
                app.OnCreated();
                var screen = UI.UIFactory.Panel(app.AppName, phone, new Color(0, 0, 0), null, null, false);
                screen.GetComponent<RectTransform>().sizeDelta = new Vector2(1280, 720);
                screen.SetActive(false);
                app._container = screen;
                app.OnCreatedUI(screen);

                var (icon, button, _) = UI.UIFactory.ButtonWithLabel("Icon", app.IconLabel, home, Color.white, 80, 80);
                var rt = icon.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0, 0.5f);
                rt.anchoredPosition = new Vector2(60 + 100 * n++, 10);
                icon.GetComponent<Image>().sprite = app.IconSprite;
                button.onClick.AddListener(() =>
                {
                    if (app.IsOpen()) return;
                    screen.SetActive(true);
                    PlayerCamera.Instance.ActiveUIElementCount++;
                });
            }
        }

        // The phone's back key closes whatever app is open.
        internal static void CloseAll()
        {
            foreach (var app in Apps.Where(a => a.IsOpen()))
            {
                app._container.SetActive(false);
                PlayerCamera.Instance.ActiveUIElementCount--;
            }
        }
    }
}

namespace S1API.UI
{
    public static class UIFactory
    {
        // Also used by the game runner for the game's own UI.
        internal static RectTransform Make(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.AddComponent<RectTransform>();
        }

        internal static RectTransform Fill(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.sizeDelta = Vector2.zero; rt.anchoredPosition = Vector2.zero;
            return rt;
        }

        public static GameObject Panel(string name, Transform parent, Color bgColor, Vector2? anchorMin = null,
            Vector2? anchorMax = null, bool fullAnchor = false)
        {
            var rt = Make(name, parent);
            if (fullAnchor) Fill(rt);
            else { rt.anchorMin = anchorMin ?? rt.anchorMin; rt.anchorMax = anchorMax ?? rt.anchorMax; }
            rt.gameObject.AddComponent<Image>().color = bgColor;
            return rt.gameObject;
        }

        public static Text Text(string name, string text, Transform parent, int fontSize = 14,
            TextAnchor alignment = TextAnchor.UpperLeft, FontStyle style = FontStyle.Normal)
        {
            var t = Make(name, parent).gameObject.AddComponent<Text>();
            t.text = text; t.fontSize = fontSize; t.alignment = alignment; t.fontStyle = style;
            return t;
        }

        public static RectTransform ScrollableVerticalList(string name, Transform parent, out ScrollRect scrollRect)
        {
            var rt = Make(name, parent);
            Fill(rt);
            scrollRect = rt.gameObject.AddComponent<ScrollRect>();
            var viewport = Make("Viewport", rt);
            Fill(viewport);
            viewport.gameObject.AddComponent<RectMask2D>();
            var content = Make("Content", viewport);
            content.anchorMin = new Vector2(0, 1); content.anchorMax = Vector2.one; content.pivot = new Vector2(0.5f, 1);
            content.sizeDelta = Vector2.zero;
            content.gameObject.AddComponent<VerticalLayoutGroup>();
            scrollRect.viewport = viewport;
            scrollRect.content = content;
            scrollRect.horizontal = false;
            return content;
        }

        public static (GameObject, Button, Text) ButtonWithLabel(string name, string label, Transform parent, Color bgColor,
            float width, float height)
        {
            var rt = Make(name, parent);
            rt.sizeDelta = new Vector2(width, height);
            rt.gameObject.AddComponent<Image>().color = bgColor;
            var button = rt.gameObject.AddComponent<Button>();
            var text = Text("Label", label, rt, 14, TextAnchor.MiddleCenter);
            Fill(text.rectTransform);
            return (rt.gameObject, button, text);
        }
    }
}

namespace S1API.Utils
{
    public static class EventHelper
    {
        public static void AddListener(Action listener, UnityEvent unityEvent) => unityEvent.AddListener(() => listener());
    }
}
