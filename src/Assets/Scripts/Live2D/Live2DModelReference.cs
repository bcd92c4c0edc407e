/*
 * Component that only stores inspector-assigned references to a model's model3, physics3 and cdi3
 * JSON assets, a preview texture and a note.
 */
using UnityEngine;

namespace ZENTAREN
{
    public sealed class Live2DModelReference : MonoBehaviour
    {
        public TextAsset model3Json;
        public TextAsset physics3Json;
        public TextAsset cdi3Json;
        public Texture2D previewTexture;

        [TextArea]
        public string note = "Cubism SDK for Unity is not installed yet. Import the SDK, then instantiate this model3.json under this root.";
    }
}
