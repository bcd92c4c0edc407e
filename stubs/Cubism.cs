// Stand-in for the Live2D Cubism SDK for Unity (Live2D.Cubism.Core, Live2D.Cubism.Framework): a model whose
// parameters are components on its child objects, parameter overrides and the update controller that runs
// the ICubismUpdatable components of the model's object in their order.
using System.Collections.Generic;
using Live2D.Cubism.Framework;
using UnityEngine;

namespace Live2D.Cubism.Core
{
    public sealed class CubismParameter : MonoBehaviour
    {
        public float Value;

        public string Id
        {
            get { return name; }
        }

        /// <summary>
        /// MinimumValue and MaximumValue are plain settable properties that start at 0, so
        /// OverrideValue clamps every value to 0 until something sets them; in the Cubism SDK both
        /// are read-only and come from the model's data.
        /// </summary>
        public float MinimumValue { get; set; }

        public float MaximumValue { get; set; }
    }

    public sealed class CubismModel : MonoBehaviour
    {
        public CubismParameter[] Parameters
        {
            get { return gameObject.GetComponentsInChildren<CubismParameter>(true); }
        }
    }

    public static class ArrayExtensionMethods
    {
        public static CubismParameter FindById(this CubismParameter[] self, string id)
        {
            if (self == null)
            {
                return null;
            }

            foreach (CubismParameter parameter in self)
            {
                if (parameter != null && parameter.Id == id)
                {
                    return parameter;
                }
            }

            return null;
        }
    }

    public static class ComponentExtensionMethods
    {
        public static CubismModel FindCubismModel(this Component self, bool includeParents = false)
        {
            if (self == null)
            {
                return null;
            }

            CubismModel model = self.GetComponent<CubismModel>();

            return model != null || !includeParents ? model : self.GetComponentInParent<CubismModel>();
        }
    }
}

namespace Live2D.Cubism.Framework
{
    using Live2D.Cubism.Core;

    public interface ICubismUpdatable
    {
        int ExecutionOrder { get; }

        bool NeedsUpdateOnEditing { get; }

        bool HasUpdateController { get; set; }

        void OnLateUpdate();
    }

    public static class CubismUpdateExecutionOrder
    {
        public static readonly int CubismPhysicsController = 800;

        public static readonly int CubismRenderController = 10000;
    }

    public static class CubismParameterExtensionMethods
    {
        public static void OverrideValue(this CubismParameter parameter, float value, float weight = 1f)
        {
            if (parameter == null)
            {
                return;
            }

            float clamped = Mathf.Clamp(value, parameter.MinimumValue, parameter.MaximumValue);
            parameter.Value = parameter.Value * (1f - weight) + clamped * weight;
        }
    }

    public sealed class CubismParametersInspector : MonoBehaviour
    {
    }

    // The model updates after the game's scripts, just before it is drawn.
    [DefaultExecutionOrder(int.MaxValue)]
    public sealed class CubismUpdateController : MonoBehaviour
    {
        private readonly List<ICubismUpdatable> _updatables = new List<ICubismUpdatable>();

        public void Refresh()
        {
            _updatables.Clear();
            _updatables.AddRange(GetComponents<ICubismUpdatable>());
            _updatables.Sort((a, b) => a.ExecutionOrder.CompareTo(b.ExecutionOrder));
        }

        private void Start()
        {
            Refresh();
        }

        private void LateUpdate()
        {
            foreach (ICubismUpdatable updatable in _updatables.ToArray())
            {
                if (updatable is Object unityObject && unityObject == null)
                {
                    continue;
                }

                updatable.OnLateUpdate();
            }
        }
    }
}
