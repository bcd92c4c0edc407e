/*
 * Turns pointer press, drag and release on a UI rectangle into pull calls on a
 * DragPullGameController. A press starts a pull only if the controller accepts it and the point
 * converts to local coordinates; drags then send the vertical offset from the press point, and
 * release ends the pull.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ZENTAREN
{
    public sealed class PullDragArea : MonoBehaviour,
        IPointerDownHandler,
        IDragHandler,
        IPointerUpHandler
    {
        [SerializeField] private DragPullGameController controller;
        [SerializeField] private Canvas canvas;
        [SerializeField] private RectTransform targetRectTransform;

        private Vector2 _pressLocalPosition;
        private bool _isPullActive;

        public void OnPointerDown(PointerEventData eventData)
        {
            _isPullActive = false;

            if (controller == null)
            {
                return;
            }

            // BeginPull runs before the conversion, so a pull the controller accepted may still be
            // left inactive here if conversion fails.
            _isPullActive = controller.BeginPull() && TryGetLocalPoint(eventData, out _pressLocalPosition);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_isPullActive || controller == null || !TryGetLocalPoint(eventData, out Vector2 currentLocalPosition))
            {
                return;
            }

            // Only the local vertical distance from the press point is sent; horizontal movement
            // is ignored.
            controller.MovePulledImage(currentLocalPosition.y - _pressLocalPosition.y);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!_isPullActive || controller == null)
            {
                _isPullActive = false;

                return;
            }

            controller.EndPull();
            _isPullActive = false;
        }

        private bool TryGetLocalPoint(PointerEventData eventData, out Vector2 localPoint)
        {
            RectTransform rectTransform = targetRectTransform != null
                ? targetRectTransform
                : transform as RectTransform;

            // Screen Space Overlay canvases need a null camera for the conversion; other render
            // modes use the canvas world camera.
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;

            return RectTransformUtility.ScreenPointToLocalPointInRectangle(
                rectTransform,
                eventData.position,
                camera,
                out localPoint);
        }
    }
}
