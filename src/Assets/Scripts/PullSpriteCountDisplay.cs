/*
 * Counts completed pulls per pull sprite and shows a total line plus one line per sprite in a TMP
 * text. Counts are kept across sessions through PlayerPrefs. On each PullCompleted event, it reads
 * the controller's current pull sprite, raises that sprite's count and the total, saves, and
 * rebuilds the text. The saved data is a total, a '|'-joined list of sprite names in first-seen
 * order, and one count key per sprite name. Loading maps names back to sprites through the
 * controller's sprite list or the spriteNames table, and it is retried each frame until a
 * controller exists.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace ZENTAREN
{
    /// <summary>
    /// 引っ張りが成功した生物の画像区分ごとの回数をTMPに表示する。
    /// </summary>
    public sealed class PullSpriteCountDisplay : MonoBehaviour
    {
        /// <summary>
        /// Maps a sprite to its on-screen label; a blank displayName falls back to the sprite's
        /// name.
        /// </summary>
        [System.Serializable]
        public sealed class SpriteName
        {
            public Sprite sprite;
            public string displayName;
        }

        [SerializeField] private DragPullGameController controller;
        [SerializeField] private TMP_Text displayText;
        [SerializeField] private string totalLabel = "合計";
        [SerializeField] private string countSuffix = "匹";
        /// <summary>
        /// Size of the total line as a TMP size tag; 140 becomes &lt;size=140%&gt;.
        /// </summary>
        [SerializeField, Min(1f)] private float totalLineSizePercent = 140f;
        [SerializeField] private SpriteName[] spriteNames;

        /// <summary>
        /// _appearanceOrder holds sprites in the order they were first counted or loaded, which
        /// fixes both the display order and the saved order.
        /// </summary>
        private readonly Dictionary<Sprite, int> _counts = new Dictionary<Sprite, int>();
        private readonly List<Sprite> _appearanceOrder = new List<Sprite>();
        private readonly StringBuilder _builder = new StringBuilder();
        private DragPullGameController _subscribedController;
        private int _totalCount;

        private const string TotalCountSaveKey = "ZENTAREN.Save.PullCount.Total";
        private const string AppearanceOrderSaveKey = "ZENTAREN.Save.PullCount.Order";
        private const string CountKeyPrefix = "ZENTAREN.Save.PullCount.Sprite.";
        /// <summary>
        /// Stays false while no controller is available, so Update retries the load.
        /// </summary>
        private bool _loadedCounts;

        private void OnEnable()
        {
            ResolveReferences();
            LoadCounts();
            SubscribeController();
            RefreshText();
        }

        private void OnDisable()
        {
            UnsubscribeController();
        }

        private void Update()
        {
            ResolveReferences();
            if (!_loadedCounts)
            {
                LoadCounts();
                RefreshText();
            }

            SubscribeController();
        }

        /// <summary>
        /// Rebuilds the text in the editor when inspector values change.
        /// </summary>
        private void OnValidate()
        {
            ResolveReferences();
            RefreshText();
        }

        private void ResolveReferences()
        {
            // With no assigned controller, the whole scene is searched, including inactive
            // objects.
            if (controller == null)
                controller = FindAnyObjectByType<DragPullGameController>(FindObjectsInactive.Include);

            if (displayText == null)
                displayText = GetComponent<TMP_Text>();
        }

        private void SubscribeController()
        {
            if (controller == _subscribedController)
                return;

            UnsubscribeController();
            _subscribedController = controller;

            if (_subscribedController != null)
                _subscribedController.PullCompleted += HandlePullCompleted;
        }

        private void UnsubscribeController()
        {
            if (_subscribedController == null)
                return;

            _subscribedController.PullCompleted -= HandlePullCompleted;
            _subscribedController = null;
        }

        private void HandlePullCompleted()
        {
            // Uses the sprite that is current on the controller when the event fires; pulls with
            // no sprite aren't counted.
            Sprite sprite = _subscribedController != null ? _subscribedController.CurrentPullSprite : null;

            if (sprite == null)
                return;

            if (!_counts.ContainsKey(sprite))
            {
                _counts.Add(sprite, 0);
                _appearanceOrder.Add(sprite);
            }

            _counts[sprite]++;
            _totalCount++;

            SaveCounts();
            RefreshText();
        }

        /// <summary>
        /// 新規プレイ検証用。実行中の集計をクリアする。保存値は次回記録時に上書きされる。
        /// </summary>
        public void ResetSavedCountsForRuntime()
        {
            // Marking the counts as loaded keeps Update from restoring the saved values over the
            // cleared ones.
            _counts.Clear();
            _appearanceOrder.Clear();
            _totalCount = 0;
            _loadedCounts = true;
            RefreshText();
        }

        private void LoadCounts()
        {
            if (_loadedCounts)
                return;

            // The flag is set only once a controller exists, because names are matched against its
            // sprite list; without one, the load runs again next frame.
            _loadedCounts = controller != null;
            _counts.Clear();
            _appearanceOrder.Clear();
            _totalCount = Mathf.Max(0, PlayerPrefs.GetInt(TotalCountSaveKey, 0));

            string orderPayload = PlayerPrefs.GetString(AppearanceOrderSaveKey, string.Empty);

            if (!string.IsNullOrWhiteSpace(orderPayload))
            {
                // Names that match no known sprite, or that have no positive stored count, are
                // dropped.
                string[] parts = orderPayload.Split('|');

                for (int i = 0; i < parts.Length; i++)
                {
                    Sprite candidate = FindSpriteByName(parts[i]);

                    if (candidate == null)
                        continue;

                    int count = Mathf.Max(0, PlayerPrefs.GetInt(GetSpriteCountKey(candidate), 0));

                    if (count <= 0)
                        continue;

                    _counts[candidate] = count;
                    _appearanceOrder.Add(candidate);
                }
            }

            // A missing or zero total is rebuilt as the sum of the loaded counts; A=2 and B=3 give
            // 5.
            if (_totalCount <= 0)
            {
                for (int i = 0; i < _appearanceOrder.Count; i++)
                {
                    if (_counts.TryGetValue(_appearanceOrder[i], out int count))
                        _totalCount += count;
                }
            }
        }

        /// <summary>
        /// Writes the total, a count key for each sprite with a positive count, and the '|'-joined
        /// names in appearance order, then flushes PlayerPrefs.
        /// </summary>
        private void SaveCounts()
        {
            PlayerPrefs.SetInt(TotalCountSaveKey, Mathf.Max(0, _totalCount));
            _builder.Clear();

            for (int i = 0; i < _appearanceOrder.Count; i++)
            {
                Sprite sprite = _appearanceOrder[i];

                if (sprite == null || !_counts.TryGetValue(sprite, out int count) || count <= 0)
                    continue;

                if (_builder.Length > 0)
                    _builder.Append('|');

                _builder.Append(sprite.name);
                PlayerPrefs.SetInt(GetSpriteCountKey(sprite), count);
            }

            PlayerPrefs.SetString(AppearanceOrderSaveKey, _builder.ToString());
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Searches the controller's pull sprites by index first, then the spriteNames table. The
        /// first name match wins, and null means the name is unknown.
        /// </summary>
        private Sprite FindSpriteByName(string spriteName)
        {
            if (string.IsNullOrWhiteSpace(spriteName))
                return null;

            if (controller != null)
            {
                int count = controller.GetPullSpriteCountForDebug();

                for (int i = 0; i < count; i++)
                {
                    Sprite candidate = controller.GetPullSpriteForSave(i);

                    if (candidate != null && candidate.name == spriteName)
                        return candidate;
                }
            }

            // controller参照を使えない場合でも、表示画像名だけで保存値を復元する。
            if (spriteNames != null)
            {
                for (int i = 0; i < spriteNames.Length; i++)
                {
                    Sprite candidate = spriteNames[i]?.sprite;

                    if (candidate != null && candidate.name == spriteName)
                        return candidate;
                }
            }

            return null;
        }

        private static string GetSpriteCountKey(Sprite sprite)
        {
            return CountKeyPrefix + (sprite != null ? sprite.name : string.Empty);
        }

        /// <summary>
        /// Builds TMP rich text: the total line inside a size tag, then one line per sprite with a
        /// positive count. With the defaults and counts A=2 and B=1, the result is the sized line
        /// 合計:3匹, followed by A:2匹 and B:1匹 on new lines.
        /// </summary>
        private void RefreshText()
        {
            if (displayText == null)
                return;

            _builder.Clear();
            _builder.Append("<size=");
            // The percentage is at least 1 and printed with at most one decimal: 140 prints as
            // 140, and 87.56 as 87.6.
            _builder.Append(Mathf.Max(1f, totalLineSizePercent).ToString("0.#"));
            _builder.Append("%>");
            _builder.Append(totalLabel);
            _builder.Append(':');
            _builder.Append(_totalCount);
            _builder.Append(countSuffix);
            _builder.Append("</size>");

            for (int i = 0; i < _appearanceOrder.Count; i++)
            {
                Sprite sprite = _appearanceOrder[i];

                if (sprite == null || !_counts.TryGetValue(sprite, out int count) || count <= 0)
                    continue;

                _builder.AppendLine();
                _builder.Append(GetDisplayName(sprite));
                _builder.Append(':');
                _builder.Append(count);
                _builder.Append(countSuffix);
            }

            displayText.text = _builder.ToString();
        }

        /// <summary>
        /// Uses the first spriteNames entry for the sprite that has a non-blank name; otherwise it
        /// uses the sprite's own name.
        /// </summary>
        private string GetDisplayName(Sprite sprite)
        {
            if (spriteNames != null)
            {
                for (int i = 0; i < spriteNames.Length; i++)
                {
                    SpriteName nameEntry = spriteNames[i];

                    if (nameEntry != null && nameEntry.sprite == sprite && !string.IsNullOrWhiteSpace(nameEntry.displayName))
                        return nameEntry.displayName;
                }
            }

            return sprite != null ? sprite.name : string.Empty;
        }
    }
}
