/*
 * Runs the demo as a text-driven session: the constructor starts the host on the demo scene, and
 * Execute takes one command per line and turns it into frame steps, key presses, slider changes or
 * pointer events, or prints what is visible. Pointer commands share three pieces of state, the
 * pointer position, whether the button is down and the pressed object, so press must come before
 * move and release for Drag, Up and Click events to reach a target. Named targets go through a hit
 * test of its own that orders graphics by their place in the hierarchy, then by center and rect
 * size for containment.
 */
using System.Globalization;
using System.IO;
using Live2D.Cubism.Core;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZENTAREN.Example
{
    // The host's part: starts the player on the demo scene and turns the player's commands into frames,
    // input and pointer events, printing what the screen shows.
    public sealed class DemoSession
    {
        /// <summary>
        /// Duration of a move command when no seconds are given.
        /// </summary>
        private const float DefaultMoveSeconds = 0.25f;

        private readonly TextWriter _output;
        /// <summary>
        /// The object that received the last Down; move sends it Drag and release sends it Up, and
        /// possibly Click, even after the pointer has left it.
        /// </summary>
        private GameObject _pressedObject;
        private Vector2 _pointer;
        private bool _buttonDown;

        public DemoSession(TextWriter output, string prefsPath, int seed)
        {
            _output = output;
            // Output is routed before Start, so host lines written from then on go to the same
            // writer as the session's own.
            PlayerHost.Output = line => _output.WriteLine(line);
            PlayerHost.Start(DemoScene.SceneName, DemoScene.Build, prefsPath, seed);
        }

        /// <summary>
        /// Returns false to end the session, either on quit or once the host reports a quit
        /// request; argument keeps the rest of the line with its inner spaces, so object names
        /// containing spaces can be targeted.
        /// </summary>
        public bool Execute(string line)
        {
            string[] words = line.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);

            if (words.Length == 0)
            {
                // A blank line does nothing but still reports whether the host asked to quit.
                return !PlayerHost.QuitRequested;
            }

            string argument = words.Length > 1 ? line.Trim().Substring(words[0].Length).Trim() : string.Empty;

            switch (words[0])
            {
                case "quit":
                    return false;
                // Numbers parse with the invariant culture, so wait 0.5 works under any system
                // locale while wait 0,5 falls through to unknown command.
                case "wait" when words.Length == 2 && TryParse(words[1], out float seconds):
                    PlayerHost.Run(seconds);
                    break;
                // The numeric form is matched first, so press 100 200 means coordinates; the mouse
                // goes down there even if no ray target is hit, and then no Down event is sent.
                case "press" when words.Length == 3 && TryParse(words[1], out float x) && TryParse(words[2], out float y):
                    Press(TopRaycastTarget(new Vector2(x, y)), new Vector2(x, y));
                    break;
                // A named press aims at the object's center and goes to whatever ray target is on
                // top there.
                case "press" when words.Length > 1:
                    WithPointerTarget(argument, target => Press(target, CenterOf(target)));
                    break;
                // An optional fourth word gives the duration; if it does not parse, the default
                // quarter second is used.
                case "move" when (words.Length == 3 || words.Length == 4)
                    && TryParse(words[1], out float toX) && TryParse(words[2], out float toY):
                    Move(new Vector2(toX, toY), words.Length == 4 && TryParse(words[3], out float over) ? over : DefaultMoveSeconds);
                    break;
                case "release":
                    Release();
                    break;
                case "click" when words.Length > 1:
                    WithPointerTarget(argument, Click);
                    break;
                case "enter" when words.Length > 1:
                    WithPointerTarget(argument, target => PlayerHost.SendPointer(target, PointerEventKind.Enter, CenterOf(target)));
                    break;
                case "exit" when words.Length > 1:
                    WithPointerTarget(argument, target => PlayerHost.SendPointer(target, PointerEventKind.Exit, CenterOf(target)));
                    break;
                case "key" when words.Length == 2:
                    if (PlayerHost.PressKey(words[1]))
                    {
                        // After a recognized key, one frame is run so the scene updates once with
                        // the key pressed before the next command.
                        PlayerHost.Frame(PlayerHost.FrameSeconds);
                    }
                    else
                    {
                        _output.WriteLine("unknown key: " + words[1]);
                    }

                    break;
                // The last word must be a number, and everything between the command and that
                // number is the slider's name, spaces included: slide DragSpeedSlider 0.5 targets
                // DragSpeedSlider with 0.5.
                case "slide" when words.Length >= 3 && TryParse(words[words.Length - 1], out float value):
                    string sliderName = line.Trim().Substring(words[0].Length, line.Trim().Length - words[0].Length - words[words.Length - 1].Length).Trim();
                    // Sliders are found by name without a hit test, and no frame runs afterwards.
                    WithObject(sliderName, target => Slide(target, value));
                    break;
                case "show":
                    Show();
                    break;
                default:
                    _output.WriteLine("unknown command: " + line.Trim());
                    break;
            }

            return !PlayerHost.QuitRequested;
        }

        /// <summary>
        /// Records the press for later move and release commands; the mouse is set down even with
        /// no target.
        /// </summary>
        private void Press(GameObject target, Vector2 position)
        {
            _pointer = position;
            _buttonDown = true;
            _pressedObject = target;
            PlayerHost.SetMouse(position, true);

            if (target != null)
            {
                PlayerHost.SendPointer(target, PointerEventKind.Down, position);
            }
        }

        private void Move(Vector2 destination, float seconds)
        {
            Vector2 start = _pointer;
            // At least one frame, so a zero or negative duration jumps straight to the
            // destination; with a 1/60 s frame step, a 0.25 s move takes 15 frames.
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / PlayerHost.FrameSeconds));

            // The loop stops early once a frame leads the host to request quitting.
            for (int i = 1; i <= frames && !PlayerHost.QuitRequested; i++)
            {
                // t runs from 1/frames up to exactly 1, so the first step already moves and the
                // last lands on the destination.
                _pointer = Vector2.LerpUnclamped(start, destination, (float)i / frames);
                PlayerHost.SetMouse(_pointer, _buttonDown);

                if (_pressedObject != null)
                {
                    // Drag goes to the pressed object every frame, whether or not the pointer is
                    // still over it.
                    PlayerHost.SendPointer(_pressedObject, PointerEventKind.Drag, _pointer);
                }

                PlayerHost.Frame(PlayerHost.FrameSeconds);
            }
        }

        private void Release()
        {
            // The pressed object is cleared before any event is sent, so a release with nothing
            // pressed only lifts the mouse.
            _buttonDown = false;
            PlayerHost.SetMouse(_pointer, false);
            GameObject target = _pressedObject;
            _pressedObject = null;

            if (target == null)
            {
                return;
            }

            PlayerHost.SendPointer(target, PointerEventKind.Up, _pointer);

            // Click follows Up only when the pointer is still inside the pressed rect, so a drag
            // ending outside gives Up without Click; objects without a RectTransform always count
            // as inside.
            if (Contains(target, _pointer))
            {
                PlayerHost.SendPointer(target, PointerEventKind.Click, _pointer);
            }
        }

        private void Click(GameObject target)
        {
            // Press and release happen at one point with no frame between them, so the target gets
            // Down, Up and Click back to back.
            Press(target, CenterOf(target));
            Release();
        }

        private void Slide(GameObject target, float value)
        {
            Slider slider = target.GetComponent<Slider>();

            if (slider == null)
            {
                _output.WriteLine("no slider on " + target.name);

                return;
            }

            // The Slider clamps the value into its range and raises its change event when the
            // value actually changes.
            slider.value = value;
        }

        private void WithObject(string name, System.Action<GameObject> action)
        {
            WithObject(name, action, false);
        }

        private void WithPointerTarget(string name, System.Action<GameObject> action)
        {
            WithObject(name, action, true);
        }

        /// <summary>
        /// Finds the active object by name; for pointer commands it then hit-tests that object's
        /// center and acts on whatever ray target draws on top there, so while Fade covers the
        /// screen, click ModeButton reaches Fade instead.
        /// </summary>
        private void WithObject(string name, System.Action<GameObject> action, bool raycast)
        {
            GameObject target = FindActive(name);

            if (target == null)
            {
                _output.WriteLine("no object named " + name);

                return;
            }

            GameObject top = raycast ? TopRaycastTarget(CenterOf(target)) : null;
            // IsChildOf is also true for the object itself, so a hit on the named object or one of
            // its children, such as the gauge image over ClickBoostArea, keeps the named object as
            // target.
            action(top != null && !top.transform.IsChildOf(target.transform) ? top : target);
        }

        // As the event system's raycaster: the last drawn active graphic that takes rays at the point.
        private static GameObject TopRaycastTarget(Vector2 point)
        {
            GameObject top = null;

            // The search order is not relied on: a hit replaces the current best only if it draws
            // later. Alpha and CanvasGroup are not checked, so the fully transparent PullDragArea
            // still counts.
            foreach (Graphic graphic in Object.FindObjectsByType<Graphic>(FindObjectsInactive.Exclude))
            {
                if (graphic.enabled && graphic.raycastTarget && Contains(graphic.gameObject, point)
                    && (top == null || IsDrawnAfter(graphic.transform, top.transform)))
                {
                    top = graphic.gameObject;
                }
            }

            return top;
        }

        /// <summary>
        /// Ordinal order of the hierarchy paths follows the depth-first order in which UI is drawn,
        /// later entries over earlier ones.
        /// </summary>
        private static bool IsDrawnAfter(Transform candidate, Transform other)
        {
            string candidatePath = DrawPath(candidate);
            string otherPath = DrawPath(other);

            return string.CompareOrdinal(candidatePath, otherPath) > 0;
        }

        /// <summary>
        /// Builds a path such as 0000/0003/0012 from the root's index among scene roots and then
        /// each sibling index. Four-digit padding keeps ordinal order numeric, so 0003/0010 sorts
        /// after 0003/0002, and a parent's path, being a prefix, sorts before its children's.
        /// </summary>
        private static string DrawPath(Transform transform)
        {
            if (transform.parent == null)
            {
                return System.Array.IndexOf(SceneManager.GetActiveScene().GetRootGameObjects(), transform.gameObject).ToString("D4");
            }

            for (int i = 0; i < transform.parent.childCount; i++)
            {
                if (transform.parent.GetChild(i) == transform)
                {
                    return DrawPath(transform.parent) + "/" + i.ToString("D4");
                }
            }

            return DrawPath(transform.parent);
        }

        /// <summary>
        /// Returns the first active object with this exact name; for repeated names, such as the
        /// Text child of every button, this code does not fix which one comes back.
        /// </summary>
        private static GameObject FindActive(string name)
        {
            foreach (Transform transform in Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude))
            {
                if (transform.name == name)
                {
                    return transform.gameObject;
                }
            }

            return null;
        }

        private static Vector2 CenterOf(GameObject target)
        {
            // For plain transforms the world position is the point; for UI rects the pivot point
            // is shifted to the middle of the rect.
            Vector3 position = target.transform.position;

            if (!(target.transform is RectTransform rectTransform))
            {
                return new Vector2(position.x, position.y);
            }

            Vector3 scale = rectTransform.lossyScale;

            // The shift is (0.5 - pivot) times size and scale: with pivot (0, 0), size 100 by 50
            // and scale 1, the center lies 50 right of and 25 above the position.
            return new Vector2(
                position.x + (0.5f - rectTransform.pivot.x) * SizeOf(rectTransform).x * scale.x,
                position.y + (0.5f - rectTransform.pivot.y) * SizeOf(rectTransform).y * scale.y);
        }

        // A rect stretched between its anchors takes that part of its parent's size, plus sizeDelta.
        private static Vector2 SizeOf(RectTransform rectTransform)
        {
            // Anchors at one point, the default here, add nothing to sizeDelta; anchors at 0 and 1
            // with sizeDelta 0 give the parent's full size. A rect without a RectTransform parent
            // is just its sizeDelta.
            Vector2 size = rectTransform.sizeDelta;

            if (rectTransform.parent is RectTransform parentRect)
            {
                Vector2 parentSize = SizeOf(parentRect);
                size.x += parentSize.x * (rectTransform.anchorMax.x - rectTransform.anchorMin.x);
                size.y += parentSize.y * (rectTransform.anchorMax.y - rectTransform.anchorMin.y);
            }

            return size;
        }

        private static bool Contains(GameObject target, Vector2 point)
        {
            if (!(target.transform is RectTransform rectTransform))
            {
                // Sprite objects and other non-UI objects count as hit at every point.
                return true;
            }

            Vector2 center = CenterOf(target);
            Vector3 scale = rectTransform.lossyScale;

            Vector2 size = SizeOf(rectTransform);

            // Absolute scale keeps the half-extents positive under mirroring, and points on an
            // edge count as inside.
            return Mathf.Abs(point.x - center.x) <= size.x * Mathf.Abs(scale.x) * 0.5f
                && Mathf.Abs(point.y - center.y) <= size.y * Mathf.Abs(scale.y) * 0.5f;
        }

        /// <summary>
        /// Prints in a fixed order: the active hierarchy depth-first from each root, then every
        /// model parameter, camera positions, audio sources currently playing a clip, and the
        /// window size.
        /// </summary>
        private void Show()
        {
            foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                ShowObject(root, 1f);
            }

            foreach (CubismModel model in Object.FindObjectsByType<CubismModel>(FindObjectsInactive.Exclude))
            {
                foreach (CubismParameter parameter in model.Parameters)
                {
                    _output.WriteLine("param " + parameter.Id + " " + Format(parameter.Value));
                }
            }

            foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsInactive.Exclude))
            {
                _output.WriteLine("camera " + camera.name + At(camera.transform.position));
            }

            foreach (AudioSource source in Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude))
            {
                if (source.isPlaying && source.clip != null)
                {
                    _output.WriteLine("playing " + source.name + " " + source.clip.name + " volume " + Format(source.volume));
                }
            }

            _output.WriteLine("window " + Screen.width + "x" + Screen.height);
        }

        private void ShowObject(GameObject shown, float parentAlpha)
        {
            // activeSelf is checked object by object, and returning here skips the whole inactive
            // subtree.
            if (!shown.activeSelf)
            {
                return;
            }

            CanvasGroup group = shown.GetComponent<CanvasGroup>();
            // Alpha multiplies down through CanvasGroups: a text at alpha 1 under two groups at
            // 0.5 prints 0.25; sprite lines use only the renderer's own color alpha.
            float alpha = parentAlpha * (group != null ? group.alpha : 1f);
            string name = shown.name;
            Button button = shown.GetComponent<Button>();
            Slider slider = shown.GetComponent<Slider>();
            TMP_Text text = shown.GetComponent<TMP_Text>();
            Image image = shown.GetComponent<Image>();
            SpriteRenderer spriteRenderer = shown.GetComponent<SpriteRenderer>();

            // Each object prints at most one UI line, chosen in the order button, slider, text,
            // image, so a button's own Image is never listed; its label child still prints as
            // text.
            if (button != null)
            {
                _output.WriteLine("button " + name + (button.interactable ? " interactable" : " locked"));
            }
            else if (slider != null)
            {
                _output.WriteLine("slider " + name + " " + Format(slider.value) + " of " + Format(slider.minValue) + ".." + Format(slider.maxValue));
            }
            else if (text != null && text.enabled && !string.IsNullOrEmpty(text.text))
            {
                // Line breaks are written as an escaped \n so each text stays on a single output
                // line.
                _output.WriteLine("text " + name + " \"" + text.text.Replace("\n", "\\n") + "\" alpha " + Format(text.color.a * alpha));
            }
            else if (image != null && image.enabled)
            {
                // Images with children are reported as panels, and fill is shown only for Filled
                // images.
                string kind = shown.transform.childCount > 0 ? "panel " : "image ";
                string spriteName = image.sprite != null ? " " + image.sprite.name : string.Empty;
                string fill = image.type == Image.Type.Filled ? " fill " + Format(image.fillAmount) : string.Empty;
                _output.WriteLine(kind + name + spriteName + fill + " alpha " + Format(image.color.a * alpha));
            }

            // A sprite line can follow a UI line for the same object; it gives the world position
            // and the x of the lossy scale.
            if (spriteRenderer != null && spriteRenderer.enabled && spriteRenderer.sprite != null)
            {
                _output.WriteLine("sprite " + name + " " + spriteRenderer.sprite.name
                    + At(shown.transform.position) + " scale " + Format(shown.transform.lossyScale.x)
                    + " alpha " + Format(spriteRenderer.color.a));
            }

            for (int i = 0; i < shown.transform.childCount; i++)
            {
                ShowObject(shown.transform.GetChild(i).gameObject, alpha);
            }
        }

        /// <summary>
        /// Float style with the invariant culture: accepts 1.5, -2 or 1e3, but not 1,5.
        /// </summary>
        private static bool TryParse(string text, out float value)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static string At(Vector3 position)
        {
            return " at (" + Format(position.x) + ", " + Format(position.y) + ")";
        }

        private static string Format(float value)
        {
            // Two decimals with a dot in every locale, so one third prints as 0.33.
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
