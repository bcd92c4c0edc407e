/*
 * Builds the whole demo hierarchy in one call: a camera, a Live2D model with eight parameters, the
 * sprite objects for both play modes, and a screen-space canvas of panels, buttons, texts and
 * sliders. Each component's serialized fields are then filled by name through reflection with the
 * objects just made. Most wiring comes after the objects exist; the settings and debug panels are
 * wired element by element as they are created. The helpers at the end generate the wired values
 * from code: textures, sprites, three-frame strips, short audio clips, and expression and sequence
 * data.
 */
using System.Reflection;
using Live2D.Cubism.Core;
using Live2D.Cubism.Framework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ExpressionPattern = ZENTAREN.Live2DExpressionPatternController.ExpressionPattern;
using ParameterValue = ZENTAREN.Live2DExpressionPatternController.ParameterValue;
using SequencePattern = ZENTAREN.PullSequenceEffectController.SequencePattern;
using WidthBlendRule = ZENTAREN.Live2DWidthExpressionBlendController.WidthBlendRule;

namespace ZENTAREN.Example
{
    /// <summary>
    /// Builds the demo scene in code, as the editor's scene file holds it: objects, components and
    /// the [SerializeField] wiring. Art and sounds are blank placeholders made here.
    /// </summary>
    public static class DemoScene
    {
        /// <summary>
        /// Handed to PlayerHost.Start together with Build by DemoSession.
        /// </summary>
        public const string SceneName = "ZENTAREN_Demo";

        /// <summary>
        /// The canvas size in UI units, used for the canvas rect and the full-screen Fade image;
        /// half of it, (234, 416), is the canvas center.
        /// </summary>
        private const float ScreenWidth = 468f;
        private const float ScreenHeight = 832f;
        /// <summary>
        /// Texture pixels per world unit for every generated sprite: a 100-pixel side spans one
        /// world unit, and with an orthographic size of 5 the camera shows 10 units of height.
        /// </summary>
        private const float PixelsPerUnit = 100f;

        /// <summary>
        /// Shared by every button and the click area: white at 16% opacity, so these areas show as
        /// faint boxes.
        /// </summary>
        private static readonly Color ButtonColor = new Color(1f, 1f, 1f, 0.16f);
        /// <summary>
        /// Backing of the pending, help, settings, confirm and debug panels: black at 86% opacity.
        /// </summary>
        private static readonly Color PanelColor = new Color(0f, 0f, 0f, 0.86f);

        /// <summary>
        /// A field name that no longer exists on its component stops the build at that Wire call
        /// with MissingFieldException, so renaming a serialized field needs the matching string
        /// here changed too.
        /// </summary>
        public static void Build()
        {
            Camera camera = new GameObject("Main Camera").AddComponent<Camera>();
            camera.orthographic = true;
            camera.orthographicSize = 5f;
            camera.transform.position = new Vector3(0f, 0f, -10f);
            // The shake component sits on the camera itself and is later wired to the pull
            // controller.
            ClickProgressCameraShake cameraShake = camera.gameObject.AddComponent<ClickProgressCameraShake>();

            GameObject modelObject = new GameObject("Live2DModel");
            // The model, its update controller and the breath and width-blend controllers share
            // one object, and each parameter below is added as a child of it.
            CubismModel model = modelObject.AddComponent<CubismModel>();
            modelObject.AddComponent<CubismUpdateController>();
            Live2DBreathRuntimeController breath = modelObject.AddComponent<Live2DBreathRuntimeController>();
            Live2DWidthExpressionBlendController widthBlend = modelObject.AddComponent<Live2DWidthExpressionBlendController>();
            // Most parameters span -30 to 30; Param7 only spans 0 to 30 and ParamBreath 0 to 1.
            AddParameter(model, "Param", -30f, 30f);
            AddParameter(model, "Param4", -30f, 30f);
            AddParameter(model, "Param7", 0f, 30f);
            AddParameter(model, "Param8", -30f, 30f);
            AddParameter(model, "ParamAngleX", -30f, 30f);
            AddParameter(model, "ParamAngleY", -30f, 30f);
            AddParameter(model, "ParamBodyAngleY", -30f, 30f);
            AddParameter(model, "ParamBreath", 0f, 1f);
            // A 48-pixel square, 0.48 world units wide, drawn 3.5 units above the model's center
            // at sorting order 10.
            MakeSpriteObject("ArtMesh19", modelObject.transform, new Vector3(0f, 3.5f, 0f),
                MakeSprite("ArtMesh19_Rect", 48, 48, new Color32(240, 200, 40, 255), Rectangle), 10);

            // Root for the pull-mode controllers; it is later wired to the game mode controller as
            // bModeRoot, with the drag and click areas listed there as extra objects of the same
            // mode.
            GameObject bModeRoot = new GameObject("BModeRoot");
            DragPullGameController pull = bModeRoot.AddComponent<DragPullGameController>();
            Live2DExpressionPatternController expressions = bModeRoot.AddComponent<Live2DExpressionPatternController>();
            PullAutoProgressController autoProgress = bModeRoot.AddComponent<PullAutoProgressController>();
            PullLevelController level = bModeRoot.AddComponent<PullLevelController>();
            PullExperienceToastDisplay toasts = bModeRoot.AddComponent<PullExperienceToastDisplay>();
            PullSequenceEffectController sequenceEffects = bModeRoot.AddComponent<PullSequenceEffectController>();
            // Starts with no sprite at order 0; the pull controller gets this renderer and its
            // transform as the target for pulled sprites.
            SpriteRenderer pulledImage = MakeSpriteObject("PulledImage", bModeRoot.transform, new Vector3(0f, 0f, 0f), null, 0);
            // A null parent makes the sequence player a scene root; it draws at order 5, above the
            // pulled image.
            SpriteRenderer sequenceRenderer = MakeSpriteObject("PullSequencePlayer", null, new Vector3(0f, 1.5f, 0f), null, 5);
            SpriteSequencePlayer sequencePlayer = sequenceRenderer.gameObject.AddComponent<SpriteSequencePlayer>();

            // A 100-pixel triangle spans exactly one world unit and sits 1.5 units below the
            // center; sorting order 1 puts it above the pulled image.
            SpriteRenderer aSprite = MakeSpriteObject("ASprite", null, new Vector3(0f, -1.5f, 0f),
                MakeSprite("ASprite_Triangle", 100, 100, new Color32(220, 60, 60, 255), Triangle), 1);
            AModeSpriteController aMode = aSprite.gameObject.AddComponent<AModeSpriteController>();
            AModeAlphaWidthParameterController aModeWidth = aSprite.gameObject.AddComponent<AModeAlphaWidthParameterController>();
            // The flash sprite is 32 pixels, only 0.32 units, so the scale set below is what makes
            // it cover the view.
            SpriteRenderer flash = MakeSpriteObject("flash_0", null, new Vector3(0f, 0f, 0f),
                MakeSprite("Flash_White", 32, 32, new Color32(255, 255, 255, 255), Rectangle), 100);
            // Scaling 0.32 units by 18 and 32 gives 5.76 by 10.24 world units, taller than the 10
            // units the camera shows; order 100 draws it over every other sprite here.
            flash.transform.localScale = new Vector3(18f, 32f, 1f);
            // The gauge, top-expression, game mode and audio controllers each get an empty root
            // object of their own.
            AModeMovementGaugeController aModeGauge = new GameObject("AModeGauge").AddComponent<AModeMovementGaugeController>();
            AModeLive2DTopExpressionController topExpressions = new GameObject("AModeTopExpression").AddComponent<AModeLive2DTopExpressionController>();
            GameModeController gameMode = new GameObject("GameModeController").AddComponent<GameModeController>();
            GameAudioController audio = new GameObject("GameAudioController").AddComponent<GameAudioController>();

            // The canvas is created with a RectTransform from the start, so MakeUi children can be
            // placed relative to it.
            GameObject canvasObject = new GameObject("Canvas", typeof(RectTransform));
            Canvas canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            RectTransform canvasRect = canvasObject.GetComponent<RectTransform>();
            // Half the screen size as anchored position and the full size as sizeDelta; with the
            // default centered pivot this puts the rect's corners at (0, 0) and (468, 832).
            canvasRect.anchoredPosition = new Vector2(ScreenWidth / 2f, ScreenHeight / 2f);
            canvasRect.sizeDelta = new Vector2(ScreenWidth, ScreenHeight);
            Transform root = canvasObject.transform;

            // Fully transparent, yet as a new Image it still takes rays; it spans y -280 to 360
            // around the canvas center, ending 5 units above the click area's top edge at -285.
            Image dragAreaImage = MakeImage("PullDragArea", root, 0f, 40f, 440f, 640f, new Color(1f, 1f, 1f, 0f));
            PullDragArea dragArea = dragAreaImage.gameObject.AddComponent<PullDragArea>();

            Image clickAreaImage = MakeImage("ClickBoostArea", root, -110f, -340f, 180f, 110f, ButtonColor);
            ClickBoostArea clickArea = clickAreaImage.gameObject.AddComponent<ClickBoostArea>();
            // The effect and gauge images are children of the click area, so their positions are
            // offsets from its center and they are drawn over it.
            Image clickEffectImage = MakeImage("ClickEffect", clickAreaImage.transform, 0f, 0f, 170f, 100f, Color.white);
            ImageSequencePlayer clickEffect = clickEffectImage.gameObject.AddComponent<ImageSequencePlayer>();
            Image clickGauge = MakeImage("ClickGauge", clickAreaImage.transform, 0f, 0f, 70f, 70f, new Color(0.2f, 0.72f, 1f, 0.8f));
            // MakeText turns ray targeting off, so this label never takes the pointer away from
            // the area or gauge beneath it.
            TextMeshProUGUI clickGaugeText = MakeText("ClickGaugeText", clickAreaImage.transform, 0f, 0f, 70f, 30f, "OK");

            MakeSlider("AutoProgressPowerSlider", root, 110f, -320f, 180f, 16f);
            Slider aModeSlider = MakeSlider("A_Slider", root, 0f, -360f, 300f, 20f);
            Slider dragSpeedSlider = MakeSlider("DragSpeedSlider", root, 100f, -250f, 160f, 16f);
            // A label 22 units above the drag speed slider's center, parented to the slider so it
            // moves with it.
            MakeText("Text (TMP)", dragSpeedSlider.transform, 0f, 22f, 120f, 30f, "-");

            TextMeshProUGUI levelText = MakeText("LevelText", root, -175f, 390f, 100f, 36f, "Lv.1");
            Slider experienceSlider = MakeSlider("ExperienceSlider", root, -20f, 390f, 200f, 18f);
            Button settingsButton = MakeButton("SettingsButton", root, 140f, 390f, 70f, 40f, "設定");
            Button helpButton = MakeButton("HelpButton", root, 203f, 390f, 44f, 40f, "?");
            // The mode button's label starts empty; the game mode controller is given that label
            // child further down.
            Button modeButton = MakeButton("ModeButton", root, -150f, 340f, 150f, 48f, string.Empty);
            TextMeshProUGUI stockText = MakeText("StockText", root, 10f, 340f, 150f, 40f, string.Empty);
            TextMeshProUGUI pullCountText = MakeText("PullCountText", root, 160f, 290f, 140f, 110f, string.Empty);
            // The count display sits on its own text object and is wired with that same text as
            // displayText.
            PullSpriteCountDisplay pullCount = pullCountText.gameObject.AddComponent<PullSpriteCountDisplay>();

            Image pendingPanel = MakeImage("PendingPanel", root, 0f, 250f, 440f, 80f, PanelColor);
            TextMeshProUGUI pendingText = MakeText("PendingText", pendingPanel.transform, 0f, 0f, 420f, 70f, string.Empty);
            // Deactivated only after its text child exists, so panel and text stay hidden until
            // the panel is activated again.
            pendingPanel.gameObject.SetActive(false);

            TextMeshProUGUI scoreToast = MakeText("ScoreToast", root, -120f, 150f, 160f, 40f, string.Empty);
            TextMeshProUGUI experienceToast = MakeText("ExperienceToast", root, 0f, 110f, 220f, 40f, string.Empty);
            // A bare RectTransform with no graphic holds the level-up component and its texts, so
            // this holder never takes rays itself.
            GameObject levelUpObject = MakeUi("LevelUpDisplay", root, 0f, 200f, 440f, 200f);
            PullLevelUpDisplay levelUp = levelUpObject.AddComponent<PullLevelUpDisplay>();
            TMP_Text levelUpText = MakeText("LevelUpText", levelUpObject.transform, 0f, 50f, 420f, 60f, string.Empty);
            TMP_Text[] levelUpEffectTexts = new TMP_Text[4];
            for (int i = 0; i < levelUpEffectTexts.Length; i++)
            {
                // Four texts stacked downward at y -10, -46, -82 and -118 from the holder's
                // center, each 34 units tall with 2 units between them, named LevelUpEffectText_1
                // to LevelUpEffectText_4.
                levelUpEffectTexts[i] = MakeText("LevelUpEffectText_" + (i + 1), levelUpObject.transform, 0f, -10f - 36f * i, 400f, 34f, string.Empty);
            }

            Image helpPanel = MakeImage("HelpPanel", root, 0f, 0f, 420f, 520f, PanelColor);
            MakeText("HelpText", helpPanel.transform, 0f, 40f, 380f, 400f,
                "ドラッグで引っ張る\nクリックでブースト\nAモードで動かしてストックをためる\nF5: デバッグ");
            Button helpCloseButton = MakeButton("HelpCloseButton", helpPanel.transform, 0f, -215f, 180f, 56f, "閉じる");
            // The help controller lives on the help button and is wired at the end of Build to the
            // panel, the help button and the close button.
            HelpPanelController help = helpButton.gameObject.AddComponent<HelpPanelController>();
            helpPanel.gameObject.SetActive(false);

            // Settings elements are positioned relative to the settings panel's center, and each
            // element is passed straight into Wire, so the panel's controller holds the same
            // objects the hierarchy shows.
            Image settingsPanel = MakeImage("SettingsPanel", root, 0f, 0f, 440f, 640f, PanelColor);
            Transform settings = settingsPanel.transform;
            // The settings controller is placed on the settings button and receives the panel, the
            // audio controller and most labels, sliders and buttons below, each by field name.
            AudioSettingsPanelController audioSettings = settingsButton.gameObject.AddComponent<AudioSettingsPanelController>();
            Wire(audioSettings, "settingsPanel", settingsPanel.gameObject);
            Wire(audioSettings, "settingsButton", settingsButton);
            Wire(audioSettings, "audioController", audio);
            Wire(audioSettings, "titleText", MakeText("設定タイトル", settings, 0f, 270f, 300f, 50f, "設定"));
            Wire(audioSettings, "seVolumeLabel", MakeText("SE音量ラベル", settings, -130f, 200f, 140f, 40f, "SE音量"));
            Wire(audioSettings, "seVolumeSlider", MakeSlider("SE音量スライダー", settings, 80f, 200f, 220f, 30f));
            Wire(audioSettings, "voiceVolumeLabel", MakeText("ボイス音量ラベル", settings, -130f, 140f, 140f, 40f, "ボイス音量"));
            Wire(audioSettings, "voiceVolumeSlider", MakeSlider("ボイス音量スライダー", settings, 80f, 140f, 220f, 30f));
            Wire(audioSettings, "aspectRatioLabel", MakeText("画面サイズラベル", settings, 0f, 80f, 200f, 40f, "画面サイズ"));
            // The three size buttons stack 60 units apart at y 25, -35 and -95, each labeled with
            // a resolution.
            Wire(audioSettings, "aspectNineSixteenButton", MakeButton("画面サイズ小ボタン", settings, 0f, 25f, 200f, 50f, "360x640"));
            Wire(audioSettings, "aspectThreeFourButton", MakeButton("画面サイズ中ボタン", settings, 0f, -35f, 200f, 50f, "468x832"));
            Wire(audioSettings, "aspectOneOneButton", MakeButton("画面サイズ大ボタン", settings, 0f, -95f, 200f, 50f, "576x1024"));
            MakeButton("データ削除", settings, -100f, -170f, 170f, 50f, "データ削除");
            Wire(audioSettings, "quitButton", MakeButton("終了ボタン", settings, 100f, -170f, 170f, 50f, "ゲーム終了"));
            Wire(audioSettings, "closeButton", MakeButton("閉じるボタン", settings, 0f, -250f, 200f, 56f, "閉じる"));
            // The confirm panel is a child of the settings panel and is also deactivated itself,
            // so activating the settings panel alone leaves it hidden.
            Image confirmPanel = MakeImage("削除確認パネル", settings, 0f, 0f, 400f, 240f, PanelColor);
            MakeText("確認メッセージ", confirmPanel.transform, 0f, 50f, 360f, 60f, "セーブデータを削除しますか？");
            MakeButton("消す", confirmPanel.transform, -90f, -60f, 140f, 50f, "消す");
            MakeButton("キャンセル", confirmPanel.transform, 90f, -60f, 140f, 50f, "キャンセル");
            confirmPanel.gameObject.SetActive(false);
            // Deactivating the settings panel last hides its whole subtree, including the already
            // inactive confirm panel.
            settingsPanel.gameObject.SetActive(false);

            Image debugPanel = MakeImage("DebugPanel", root, 0f, 0f, 440f, 580f, PanelColor);
            Transform panel = debugPanel.transform;
            // The debug controller gets its own zero-size UI object on the canvas, apart from the
            // panel wired as debugPanel, so deactivating that panel leaves the controller's object
            // active.
            DebugPanelController debug = MakeUi("DebugPanelController", root, 0f, 0f, 0f, 0f).AddComponent<DebugPanelController>();
            Wire(debug, "debugPanel", debugPanel.gameObject);
            Wire(debug, "levelController", level);
            Wire(debug, "gameModeController", gameMode);
            Wire(debug, "pullController", pull);
            Wire(debug, "clickBoostArea", clickArea);
            MakeText("デバッグタイトル", panel, 0f, 250f, 300f, 50f, "Debug");
            // Each debug row has a label on the left, a minus or previous button, a value text and
            // a plus or next button, all on the same y.
            MakeText("レベル項目", panel, -150f, 180f, 110f, 44f, "レベル");
            Wire(debug, "levelDownButton", MakeButton("レベル-ボタン", panel, -65f, 180f, 50f, 44f, "-"));
            Wire(debug, "levelValueText", MakeText("レベル値", panel, 40f, 180f, 120f, 44f, "Lv.1"));
            Wire(debug, "levelUpButton", MakeButton("レベル+ボタン", panel, 145f, 180f, 50f, 44f, "+"));
            MakeText("ストック項目", panel, -150f, 120f, 110f, 44f, "ストック");
            Wire(debug, "stockDownButton", MakeButton("ストック-ボタン", panel, -65f, 120f, 50f, 44f, "-"));
            Wire(debug, "stockValueText", MakeText("ストック値", panel, 40f, 120f, 120f, 44f, "ストック 0/10"));
            Wire(debug, "stockUpButton", MakeButton("ストック+ボタン", panel, 145f, 120f, 50f, 44f, "+"));
            MakeText("次引き抜き画像項目", panel, -160f, 60f, 100f, 44f, "次の画像");
            Wire(debug, "pullSpritePrevButton", MakeButton("次引き抜き画像前ボタン", panel, -85f, 60f, 44f, 44f, "<"));
            Wire(debug, "pullSpriteValueText", MakeText("次引き抜き画像値", panel, 40f, 60f, 180f, 44f, "-"));
            Wire(debug, "pullSpriteNextButton", MakeButton("次引き抜き画像次ボタン", panel, 165f, 60f, 44f, 44f, ">"));
            MakeText("次引き抜きサイズ項目", panel, -160f, 0f, 100f, 44f, "次のサイズ");
            Wire(debug, "pullSizeDownButton", MakeButton("次引き抜きサイズ減ボタン", panel, -85f, 0f, 44f, 44f, "-"));
            Wire(debug, "pullSizeValueText", MakeText("次引き抜きサイズ値", panel, 40f, 0f, 180f, 44f, "-"));
            Wire(debug, "pullSizeUpButton", MakeButton("次引き抜きサイズ増ボタン", panel, 165f, 0f, 44f, 44f, "+"));
            Wire(debug, "reserveNextPullButton", MakeButton("次引き抜き予約ボタン", panel, -80f, -70f, 120f, 48f, "予約"));
            Wire(debug, "nextPullStatusText", MakeText("次引き抜き予約状態", panel, 80f, -70f, 180f, 44f, string.Empty));
            Button clickCooldownButton = MakeButton("クリックCT無効ボタン", panel, 0f, -150f, 260f, 50f, "クリックCT無効:OFF");
            Wire(debug, "clickCooldownDisableButton", clickCooldownButton);
            // GetComponentInChildren with inactive objects included yields the Text child that
            // MakeButton created for this button.
            Wire(debug, "clickCooldownDisableButtonText", clickCooldownButton.GetComponentInChildren<TMP_Text>(true));
            debugPanel.gameObject.SetActive(false);

            MakeButton("QUITGAME", root, 0f, -260f, 200f, 60f, "QUIT GAME").gameObject.SetActive(false);
            // Opaque black over the whole canvas; as a later sibling it draws over the UI created
            // before it and, while active, takes rays meant for buttons beneath it. Only Logo and
            // Loading, created after it, draw on top.
            Image fade = MakeImage("Fade", root, 0f, 0f, ScreenWidth, ScreenHeight, new Color(0f, 0f, 0f, 1f));
            Image logo = MakeImage("Logo", root, 0f, 90f, 200f, 200f, Color.white);
            // The image keeps its 200 by 200 rect, so the 64-pixel square sprite is stretched to
            // fill it.
            logo.sprite = MakeSprite("Logo_Rect", 64, 64, new Color32(150, 30, 40, 255), Rectangle);
            TextMeshProUGUI loading = MakeText("Loading", root, 0f, -60f, 300f, 50f, "Loading");

            // Four pull shapes, each 128 pixels wide; the same array is wired as pullSprites and
            // used to build the per-sprite size settings, so both hold the same count in the same
            // order.
            Sprite[] pullSprites =
            {
                MakeSprite("Pull_Rect", 128, 48, new Color32(230, 120, 40, 255), Rectangle),
                MakeSprite("Pull_Triangle", 128, 80, new Color32(60, 170, 90, 255), Triangle),
                MakeSprite("Pull_Narrow", 128, 96, new Color32(60, 110, 220, 255), Band),
                MakeSprite("Pull_Diamond", 128, 96, new Color32(160, 70, 190, 255), Diamond)
            };
            // Kept in a variable because its frames are also handed to the sequence player as its
            // starting frames.
            SequencePattern readyPattern = Sequence("Ready", Frames("Seq_Ready", new Color32(80, 220, 230, 255)));

            // Each Wire names a serialized field exactly as the component declares it, and the
            // value must fit that field's type, or SetValue throws.
            Wire(cameraShake, "controller", pull);

            Wire(breath, "model", model);
            Wire(widthBlend, "controller", pull);
            Wire(widthBlend, "expressionController", expressions);
            Wire(widthBlend, "live2DModel", model);
            // A single rule for ParamAngleX, with -20 as the active target and -8 as the idle
            // target.
            Wire(widthBlend, "rules", new[]
            {
                new WidthBlendRule { parameterId = "ParamAngleX", activeTargetValue = -20f, idleTargetValue = -8f }
            });

            Wire(pull, "pullSprites", pullSprites);
            // Must come after pullSprites is built, since one size setting is made per sprite in
            // the same order.
            WireSizeSettings(pull, pullSprites);
            Wire(pull, "pulledSpriteRenderer", pulledImage);
            Wire(pull, "pulledSpriteTransform", pulledImage.transform);
            Wire(pull, "expressionController", expressions);
            Wire(pull, "breathController", breath);
            Wire(pull, "live2DModel", model);

            Wire(expressions, "live2DModel", model);
            // Each Patterns call produces a one-element array with a single named pattern holding
            // one parameter value per tuple.
            Wire(expressions, "autoProgressPatterns", Patterns("AutoProgress_Strain", ("ParamAngleX", -10f)));
            Wire(expressions, "dragPatterns", Patterns("Drag_Lean", ("ParamAngleX", 15f), ("Param", 10f)));
            Wire(expressions, "fastDragPatterns", Patterns("FastDrag_Shock", ("ParamAngleX", 25f), ("Param", 20f)));
            Wire(expressions, "nextPullStartPatterns", Patterns("NextPull_Look", ("ParamAngleY", 10f)));
            Wire(expressions, "clickInstantPatterns", Patterns("Click_Jolt", ("ParamAngleX", -20f)));
            Wire(expressions, "clickHoldPatterns", Patterns("Click_Hold", ("Param", 15f), ("ParamAngleY", -10f)));
            Wire(expressions, "restStartPatterns", Patterns("Rest_Relax", ("ParamAngleY", -5f), ("ParamBodyAngleY", -5f)));
            Wire(expressions, "hoverAutoResumePatterns", Patterns("Hover_Resume", ("ParamAngleX", 8f)));
            Wire(expressions, "fallStartPatterns", Patterns("Fall_Relief", ("ParamAngleY", 15f), ("ParamBodyAngleY", 8f)));

            Wire(autoProgress, "controller", pull);
            Wire(autoProgress, "live2DModel", model);
            Wire(autoProgress, "expressionController", expressions);

            Wire(level, "controller", pull);
            Wire(level, "autoProgressController", autoProgress);
            Wire(level, "clickBoostArea", clickArea);
            Wire(level, "levelText", levelText);
            Wire(level, "experienceSlider", experienceSlider);
            Wire(level, "toastDisplay", toasts);
            Wire(level, "levelUpDisplay", levelUp);

            Wire(toasts, "scoreToastText", scoreToast);
            Wire(toasts, "experienceToastText", experienceToast);

            Wire(sequenceEffects, "controller", pull);
            Wire(sequenceEffects, "player", sequencePlayer);
            Wire(sequenceEffects, "readyPattern", readyPattern);
            // Two pulling patterns, each a three-frame strip in its own color.
            Wire(sequenceEffects, "pullingPatterns", new[]
            {
                Sequence("Pulling_A", Frames("Seq_PullingA", new Color32(240, 110, 170, 255))),
                Sequence("Pulling_B", Frames("Seq_PullingB", new Color32(250, 220, 60, 255)))
            });
            Wire(sequenceEffects, "finishPattern", Sequence("Finish", Frames("Seq_Finish", new Color32(245, 245, 245, 255))));
            Wire(sequencePlayer, "targetRenderer", sequenceRenderer);
            // Assigns the very array held by readyPattern, so the player's starting frames and the
            // ready pattern share one Sprite array.
            Wire(sequencePlayer, "frames", readyPattern.frames);

            Wire(aMode, "targetCamera", camera);
            Wire(aMode, "spriteTransform", aSprite.transform);
            Wire(aMode, "live2DModel", model);
            Wire(aModeWidth, "targetSpriteRenderer", aSprite);
            Wire(aModeWidth, "targetTransform", aSprite.transform);
            Wire(aModeWidth, "live2DModel", model);

            Wire(aModeGauge, "aModeSpriteController", aMode);
            Wire(aModeGauge, "trackedTransform", aSprite.transform);
            Wire(aModeGauge, "sequenceEffectController", sequenceEffects);
            Wire(aModeGauge, "fullGaugeTopPattern", Sequence("GaugeTop", Frames("Seq_GaugeTop", new Color32(255, 190, 40, 255))));

            Wire(topExpressions, "live2DModel", model);
            Wire(topExpressions, "aModeSpriteController", aMode);
            Wire(topExpressions, "movementGaugeController", aModeGauge);
            Wire(topExpressions, "sequenceEffectController", sequenceEffects);
            Wire(topExpressions, "topPatterns", Patterns("Top_Push", ("Param", 20f)));
            Wire(topExpressions, "fullGaugePatterns", Patterns("FullGauge_Joy", ("Param", -20f)));

            Wire(gameMode, "bModeRoot", bModeRoot);
            // The drag and click areas live on the canvas, not under BModeRoot, so they are listed
            // separately for the game mode controller; the A slider is the matching extra object
            // of the other mode.
            Wire(gameMode, "additionalBModeObjects", new[] { dragArea.gameObject, clickArea.gameObject });
            Wire(gameMode, "additionalAModeObjects", new[] { aModeSlider.gameObject });
            Wire(gameMode, "aModeController", aMode);
            Wire(gameMode, "bModeController", pull);
            Wire(gameMode, "bModeAutoProgressController", autoProgress);
            Wire(gameMode, "aModeGaugeController", aModeGauge);
            Wire(gameMode, "modeSwitchButton", modeButton);
            Wire(gameMode, "modeSwitchButtonText", modeButton.GetComponentInChildren<TMP_Text>(true));
            Wire(gameMode, "pendingSwitchPanel", pendingPanel.gameObject);
            Wire(gameMode, "pendingSwitchText", pendingText);
            Wire(gameMode, "stockDisplayText", stockText);
            Wire(gameMode, "modeFadePanel", fade);
            Wire(gameMode, "startupLoadingText", loading);
            Wire(gameMode, "startupLoadingLogo", logo);

            Wire(audio, "ambientClip", MakeClip("ambientClip"));
            // Every clip-array field of the audio controller; each gets a one-element array whose
            // single clip carries the field's own name.
            string[] clipArrays =
            {
                "pullStartSequenceSe", "pullingSequenceSe", "pullFinishSe", "aSpriteTopSe", "aSpriteLinePassSe",
                "gaugeMaxSe", "clickSe", "levelUpSe", "idleVoices", "pullStartVoices", "pullingVoices",
                "pullingWideVoices", "pullFinishVoices", "clickVoices", "hoverAutoProgressVoices",
                "aSpriteTopVoices", "aSpriteLinePassVoices", "gaugeMaxVoices"
            };
            foreach (string field in clipArrays)
            {
                // Clip names match field names, so a clip that Show reports as playing can be
                // traced back to the field holding it.
                Wire(audio, field, new[] { MakeClip(field) });
            }

            // Runs after the loop and replaces its one-clip idleVoices array with two clips,
            // idleVoices and idleVoices2; placed before the loop, it would be overwritten and the
            // second clip lost.
            Wire(audio, "idleVoices", new[] { MakeClip("idleVoices"), MakeClip("idleVoices2") });

            Wire(dragArea, "controller", pull);
            Wire(dragArea, "canvas", canvas);

            Wire(clickArea, "controller", pull);
            Wire(clickArea, "autoProgressController", autoProgress);
            Wire(clickArea, "imageSequencePlayer", clickEffect);
            Wire(clickArea, "cooldownGaugeImage", clickGauge);
            Wire(clickArea, "cooldownGaugeText", clickGaugeText);
            Wire(clickEffect, "targetImage", clickEffectImage);
            // The click effect gets a three-frame strip of 32, 48 and 64 pixel squares.
            Wire(clickEffect, "frames", Frames("ClickEffect", new Color32(120, 200, 255, 255)));

            Wire(pullCount, "controller", pull);
            Wire(pullCount, "displayText", pullCountText);

            Wire(levelUp, "levelUpText", levelUpText);
            Wire(levelUp, "effectTexts", levelUpEffectTexts);

            Wire(help, "helpPanel", helpPanel.gameObject);
            Wire(help, "helpButton", helpButton);
            Wire(help, "closeButton", helpCloseButton);
        }

        /// <summary>
        /// Sets one instance field, public or not, by exact name. The lookup finds fields declared
        /// on the type itself and inherited non-private ones, but not private fields declared on a
        /// base class. A missing name throws MissingFieldException with the type and field name,
        /// and a value of an unassignable type makes SetValue throw.
        /// </summary>
        private static void Wire(object target, string fieldName, object value)
        {
            FieldInfo field = target.GetType().GetField(
                fieldName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null)
            {
                throw new System.MissingFieldException(target.GetType().Name, fieldName);
            }

            field.SetValue(target, value);
        }

        // The inspector's size settings: one per pull sprite, with the setting class's own default range.
        private static void WireSizeSettings(DragPullGameController pull, Sprite[] sprites)
        {
            // The element type is read from the private array field itself, so the setting class
            // is never named here; if pullSpriteSizeSettings is missing or public, GetField
            // returns null and this line throws NullReferenceException instead of Wire's
            // MissingFieldException.
            System.Type settingType = pull.GetType().GetField("pullSpriteSizeSettings", BindingFlags.Instance | BindingFlags.NonPublic).FieldType.GetElementType();
            // Array.CreateInstance builds an array of the real element type, so the later SetValue
            // matches the field's declared type; a plain object array would be rejected.
            System.Array settings = System.Array.CreateInstance(settingType, sprites.Length);
            for (int i = 0; i < sprites.Length; i++)
            {
                // Passing true allows a non-public parameterless constructor; for a class this
                // runs its field initializers, so every field but sprite keeps the value the class
                // sets itself.
                object setting = System.Activator.CreateInstance(settingType, true);
                Wire(setting, "sprite", sprites[i]);
                settings.SetValue(setting, i);
            }

            Wire(pull, "pullSpriteSizeSettings", settings);
        }

        private static void AddParameter(CubismModel model, string id, float minimum, float maximum)
        {
            // Each parameter is a child object named by its id, carrying a CubismParameter on
            // which only the minimum and maximum are set.
            GameObject parameterObject = new GameObject(id);
            parameterObject.transform.SetParent(model.transform, false);
            CubismParameter parameter = parameterObject.AddComponent<CubismParameter>();
            parameter.MinimumValue = minimum;
            parameter.MaximumValue = maximum;
        }

        private static SpriteRenderer MakeSpriteObject(string name, Transform parent, Vector3 localPosition, Sprite sprite, int sortingOrder)
        {
            GameObject spriteObject = new GameObject(name);
            // SetParent with false keeps local values, so the position below is relative to the
            // parent, or to the world when parent is null.
            spriteObject.transform.SetParent(parent, false);
            spriteObject.transform.localPosition = localPosition;
            SpriteRenderer spriteRenderer = spriteObject.AddComponent<SpriteRenderer>();
            spriteRenderer.sprite = sprite;
            // Where sprites overlap, the one with the higher sorting order draws on top.
            spriteRenderer.sortingOrder = sortingOrder;
            return spriteRenderer;
        }

        private static GameObject MakeUi(string name, Transform parent, float x, float y, float width, float height)
        {
            // Created with a RectTransform and parented without keeping world position, so
            // anchoredPosition and sizeDelta are relative to the parent rect; with the default
            // centered anchors and pivot, (x, y) is the offset of this rect's center from the
            // parent's center.
            GameObject uiObject = new GameObject(name, typeof(RectTransform));
            RectTransform rect = uiObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
            return uiObject;
        }

        private static Image MakeImage(string name, Transform parent, float x, float y, float width, float height, Color color)
        {
            Image image = MakeUi(name, parent, x, y, width, height).AddComponent<Image>();
            image.color = color;
            return image;
        }

        private static TextMeshProUGUI MakeText(string name, Transform parent, float x, float y, float width, float height, string text)
        {
            TextMeshProUGUI label = MakeUi(name, parent, x, y, width, height).AddComponent<TextMeshProUGUI>();
            label.text = text;
            // Labels stay out of raycasts, so a click on a button's text lands on the button's
            // Image; the session's hit test also skips any graphic with raycastTarget off.
            label.raycastTarget = false;
            return label;
        }

        private static Button MakeButton(string name, Transform parent, float x, float y, float width, float height, string text)
        {
            // The button's Image carries the shared button color and is the graphic that takes the
            // pointer; the label child fills the whole button rect.
            Image image = MakeImage(name, parent, x, y, width, height, ButtonColor);
            Button button = image.gameObject.AddComponent<Button>();
            MakeText("Text", image.transform, 0f, 0f, width, height, text);
            return button;
        }

        private static Slider MakeSlider(string name, Transform parent, float x, float y, float width, float height)
        {
            // Only the Slider component is added, with no background, fill or handle objects; the
            // demo session changes it by setting its value.
            return MakeUi(name, parent, x, y, width, height).AddComponent<Slider>();
        }

        private static Sprite MakeSprite(string name, int width, int height, Color32 color, System.Func<float, float, bool> shape)
        {
            // New Color32 entries are all zero, so every pixel the shape rejects stays fully
            // transparent.
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Each pixel is tested at its center in 0 to 1 coordinates, so a shape looks
                    // the same at any size; in a 100-pixel row, x = 49 tests u = 0.495.
                    if (shape((x + 0.5f) / width, (y + 0.5f) / height))
                    {
                        // Index y * width + x fills rows from the bottom of the texture, the order
                        // SetPixels32 expects, so v grows upward.
                        pixels[y * width + x] = color;
                    }
                }
            }

            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.name = name;
            texture.SetPixels32(pixels);
            // Uploads the pixels without building mipmaps and leaves the texture readable.
            texture.Apply(false, false);
            // The full texture becomes the sprite, pivoted at its center, so the object's position
            // is the sprite's middle and its size in units is pixels divided by 100.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), PixelsPerUnit);
            sprite.name = name;
            return sprite;
        }

        private static Sprite[] Frames(string name, Color32 color)
        {
            Sprite[] frames = new Sprite[3];
            for (int i = 0; i < frames.Length; i++)
            {
                // Frames grow to 32, 48 and 64 pixels square, named with suffixes _0, _1 and _2.
                int size = 32 + 16 * i;
                frames[i] = MakeSprite(name + "_" + i, size, size, color, Rectangle);
            }

            return frames;
        }

        private static bool Rectangle(float u, float v)
        {
            // Accepts every pixel, giving a solid block of the color.
            return true;
        }

        private static bool Triangle(float u, float v)
        {
            // The allowed half-width shrinks from 0.5 at the bottom to 0 at the top, an upward
            // triangle; in a 100-pixel sprite the top row, v = 0.995, allows only 0.0025 from
            // center while its nearest pixels sit 0.005 away, so that row stays empty.
            return Mathf.Abs(u - 0.5f) <= 0.5f * (1f - v);
        }

        private static bool Band(float u, float v)
        {
            // Keeps the middle 40% of columns at every height; at 128 pixels wide that is columns
            // 38 through 89, 52 columns in all.
            return Mathf.Abs(u - 0.5f) <= 0.2f;
        }

        private static bool Diamond(float u, float v)
        {
            // Keeps points within a city-block distance of 0.5 from the center, a square turned 45
            // degrees whose corners touch the middle of each edge.
            return Mathf.Abs(u - 0.5f) + Mathf.Abs(v - 0.5f) <= 0.5f;
        }

        private static AudioClip MakeClip(string name)
        {
            const int frequency = 44100;
            // Half a second of mono audio: 22050 samples at 44100 Hz, not streamed, with no sample
            // data written.
            return AudioClip.Create(name, frequency / 2, 1, frequency, false);
        }

        private static SequencePattern Sequence(string name, Sprite[] frames)
        {
            return new SequencePattern { name = name, frames = frames };
        }

        private static ExpressionPattern[] Patterns(string name, params (string Id, float Value)[] values)
        {
            // One ParameterValue per tuple, in argument order; with no tuples the pattern gets an
            // empty parameter array.
            ParameterValue[] parameters = new ParameterValue[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                parameters[i] = new ParameterValue { parameterId = values[i].Id, value = values[i].Value };
            }

            // The result always holds exactly one pattern, matching the array-typed pattern fields
            // it is wired into.
            return new[] { new ExpressionPattern { name = name, parameters = parameters } };
        }
    }
}
