/*
 * Drives a sprite and a Live2D model's parameters for a mode that EnterMode switches on and
 * ExitMode switches off. While the mode is active, Update first eases the sprite from
 * hiddenPosition to waitPosition. After that, the mouse or primary touch can drag the sprite
 * within a vertical band; otherwise it moves up and down between the band's top and a lower
 * turning point that is re-picked for downward legs. LateUpdate then reads the sprite's height
 * and, while the sprite rises near the band's top, overrides up to three model parameters, easing
 * them back to rest once the rise stops. The flags _entering, _dragging, _autoMovingIntoRange and
 * _autoTraveling decide which motion owns the transform in a given frame.
 */
using Live2D.Cubism.Core;
using Live2D.Cubism.Framework;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace ZENTAREN
{
    /// <summary>
    /// The high order makes Unity call this component's Update and LateUpdate after those of
    /// components with a lower order, so the parameter overrides written in LateUpdate come later
    /// in the frame than theirs.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    public sealed class AModeSpriteController : MonoBehaviour
    {
        [SerializeField]
        private Camera targetCamera;

        [SerializeField]
        private Transform spriteTransform;

        [SerializeField]
        private CubismModel live2DModel;

        /// <summary>
        /// Resting spot reached at the end of the entry ease, and set directly by an immediate
        /// EnterMode.
        /// </summary>
        [SerializeField]
        private Vector3 waitPosition = new Vector3(0f, -1.5f, 0f);

        /// <summary>
        /// Start point of the entry ease; ExitMode also parks the sprite here.
        /// </summary>
        [SerializeField]
        private Vector3 hiddenPosition = new Vector3(0f, -8f, 0f);

        [SerializeField, Min(0f)]
        private float enterSeconds = 0.6f;

        [SerializeField]
        private AnimationCurve enterCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        [SerializeField]
        private bool dragVerticalOnly = true;

        /// <summary>
        /// minDragY and maxDragY may be set in either order; every use takes their min and max, so
        /// a swapped pair gives the same band.
        /// </summary>
        [SerializeField]
        private float minDragY = -4.5f;

        [SerializeField]
        private float maxDragY = 3.5f;

        [SerializeField]
        private bool autoVerticalMoveEnabled = true;

        [SerializeField, Min(0f)]
        private float autoMoveIntoRangeSeconds = 0.8f;

        [SerializeField]
        private AnimationCurve autoMoveIntoRangeCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        [SerializeField, Min(0.01f)]
        private float autoMoveUpSeconds = 1.2f;

        [SerializeField, Min(0.01f)]
        private float autoMoveDownSeconds = 1.2f;

        [SerializeField]
        private AnimationCurve autoMoveUpCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        [SerializeField]
        private AnimationCurve autoMoveDownCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        [SerializeField]
        private bool randomizeAutoMinY = true;

        /// <summary>
        /// Range for the random lower turning point, narrowed by PickAutoMinY to the drag band and
        /// to just below its top. With the defaults and a band of -4.5 to 3.5, the narrowed range
        /// runs from -4.5 to -7.2, which is empty, so the turning point falls back to -4.5.
        /// </summary>
        [SerializeField]
        private float autoRandomMinYLower = -9.2f;

        [SerializeField]
        private float autoRandomMinYUpper = -7.2f;

        [SerializeField]
        private string pushParameterId = "Param4";

        [SerializeField]
        private float pushRestValue = 0f;

        [SerializeField]
        private float pushTargetValue = 15f;

        [SerializeField]
        private string pushBodyAngleYParameterId = "ParamBodyAngleY";

        [SerializeField]
        private float pushBodyAngleYRestValue;

        [SerializeField]
        private float pushBodyAngleYTargetValue = 0f;

        [SerializeField]
        private string pushAngleYParameterId = "ParamAngleY";

        [SerializeField]
        private float pushAngleYRestValue;

        [SerializeField]
        private float pushAngleYTargetValue = 0f;

        /// <summary>
        /// Height below the band's top where the push begins; with the defaults the push grows from
        /// y 2.7 to y 3.5.
        /// </summary>
        [SerializeField, Min(0.01f)]
        private float pushTopProximityDistance = 0.8f;

        [SerializeField, Min(0f)]
        private float pushReturnSeconds = 0.35f;

        [SerializeField]
        private AnimationCurve pushReturnCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        private bool _active;
        private bool _entering;
        private bool _dragging;
        private bool _pointerWasPressed;
        private bool _autoMovingIntoRange;
        private bool _autoTraveling;
        private bool _autoVerticalMotionPaused;
        private bool _pushReturning;
        private bool _wasPushActive;
        /// <summary>
        /// +1 sends the next automatic leg to the band's top, -1 sends it to _currentAutoMinY.
        /// </summary>
        private int _autoMoveDirection = 1;
        private float _enterTimer;
        private float _autoMoveIntoRangeTimer;
        private float _autoTravelTimer;
        /// <summary>
        /// Lower turning point of the automatic motion, drawn again each time the direction turns
        /// downward.
        /// </summary>
        private float _currentAutoMinY;
        private float _pushValue;
        private float _pushBodyAngleYValue;
        private float _pushAngleYValue;
        private float _pushReturnStartValue;
        private float _pushBodyAngleYReturnStartValue;
        private float _pushAngleYReturnStartValue;
        private float _pushReturnTimer;
        /// <summary>
        /// Sprite height at the previous LateUpdate, compared with the current height to tell
        /// whether the sprite is rising.
        /// </summary>
        private float _lastPushSampleY;
        private float _currentPushTop01;
        private bool _currentPushActive;
        private Vector3 _enterStartPosition;
        private Vector3 _dragStartPosition;
        private Vector3 _dragStartWorldPosition;
        private Vector3 _autoMoveIntoRangeStartPosition;
        private Vector3 _autoMoveIntoRangeTargetPosition;
        private Vector3 _autoTravelStartPosition;
        private Vector3 _autoTravelTargetPosition;
        private CubismParameter _pushParameter;
        private CubismParameter _pushBodyAngleYParameter;
        private CubismParameter _pushAngleYParameter;
        /// <summary>
        /// Ids the cached parameters were found for, so an id changed in the inspector drops the
        /// stale parameter and causes a new lookup.
        /// </summary>
        private string _resolvedPushParameterId;
        private string _resolvedPushBodyAngleYParameterId;
        private string _resolvedPushAngleYParameterId;

        /// <summary>
        /// Set in LateUpdate, so these report the last frame's push; EnterMode and ExitMode reset
        /// them.
        /// </summary>
        public float CurrentPushTop01 => _currentPushTop01;

        public bool IsPushActive => _currentPushActive;

        public float MinDragY => Mathf.Min(minDragY, maxDragY);

        public float MaxDragY => Mathf.Max(minDragY, maxDragY);

        public Vector3 WaitPosition => waitPosition;

        /// <summary>
        /// While paused, UpdateAutoVerticalMotion returns before advancing any timer, so an
        /// interrupted leg resumes where it stopped; dragging still works.
        /// </summary>
        public void SetAutoVerticalMotionPaused(bool paused)
        {
            _autoVerticalMotionPaused = paused;
        }

        private void Awake()
        {
            // Resolving here gives references and parameters before the first EnterMode, which
            // resolves again.
            ResolveReferences();
            ResolvePushParameter();
        }

        private void LateUpdate()
        {
            if (!_active)
            {
                return;
            }

            // Runs after Update, so the push is computed from the position set by this frame's
            // entry, drag or automatic motion.
            UpdatePushParameter();
        }

        private void Update()
        {
            if (!_active)
            {
                return;
            }

            // The order matters: drag input is ignored while _entering is set, and automatic
            // motion yields to both the entry ease and an active drag.
            UpdateEnterMotion();
            UpdateDragInput();
            UpdateAutoVerticalMotion();
        }

        public void EnterMode(bool immediate)
        {
            ResolveReferences();
            _active = true;
            _dragging = false;
            _autoMovingIntoRange = false;
            _autoTraveling = false;
            // The turning point is chosen fresh for each entry, and the push values start at rest.
            // _lastPushSampleY is taken from the current height, so the first LateUpdate does not
            // mistake the entry position for a rise.
            PickAutoMinY();
            ResolvePushParameter();
            _pushValue = pushRestValue;
            _pushBodyAngleYValue = pushBodyAngleYRestValue;
            _pushAngleYValue = pushAngleYRestValue;
            _pushReturning = false;
            _wasPushActive = false;
            _currentPushTop01 = 0f;
            _currentPushActive = false;
            _lastPushSampleY = spriteTransform != null ? spriteTransform.position.y : waitPosition.y;

            // Without a transform the state is still reset, but nothing moves.
            if (spriteTransform == null)
            {
                return;
            }

            // A non-positive enterSeconds is treated like an immediate entry.
            if (immediate || enterSeconds <= 0f)
            {
                spriteTransform.position = waitPosition;
                _entering = false;
                return;
            }

            spriteTransform.position = hiddenPosition;
            _enterStartPosition = hiddenPosition;
            _enterTimer = 0f;
            _entering = true;
        }

        public void ExitMode(bool immediate)
        {
            // Clears every motion flag and the public push state, and starts a push return from
            // the current values. It then hides the sprite and deactivates the object.
            _active = false;
            _entering = false;
            _dragging = false;
            _autoMovingIntoRange = false;
            _autoTraveling = false;
            _currentPushTop01 = 0f;
            _currentPushActive = false;
            StartPushReturn();

            if (spriteTransform != null)
            {
                spriteTransform.position = hiddenPosition;
            }

            gameObject.SetActive(false);
        }

        /// <summary>
        /// Fills unassigned references with fallbacks: this object's transform, Camera.main and the
        /// first CubismModel found in the scene. Assigned references are kept, so calling this from
        /// several places only fills what is still missing.
        /// </summary>
        private void ResolveReferences()
        {
            if (spriteTransform == null)
            {
                spriteTransform = transform;
            }

            if (targetCamera == null)
            {
                targetCamera = Camera.main;
            }

            if (live2DModel == null)
            {
                live2DModel = FindFirstObjectByType<CubismModel>();
            }
        }

        private void UpdateEnterMotion()
        {
            if (!_entering || spriteTransform == null)
            {
                return;
            }

            _enterTimer += Time.deltaTime;
            // Example: with enterSeconds 0.6, normalized is 0.5 after 0.3 s. LerpUnclamped lets a
            // curve value above 1 carry the sprite past waitPosition.
            float normalized = enterSeconds <= 0f ? 1f : Mathf.Clamp01(_enterTimer / enterSeconds);
            float curved = enterCurve != null ? enterCurve.Evaluate(normalized) : normalized;
            spriteTransform.position = Vector3.LerpUnclamped(_enterStartPosition, waitPosition, curved);

            // Snapping at the end removes any offset left when the curve does not end exactly at
            // 1.
            if (normalized >= 1f)
            {
                _entering = false;
                spriteTransform.position = waitPosition;
            }
        }

        private void UpdateDragInput()
        {
            if (_entering || spriteTransform == null)
            {
                return;
            }

            // With no mouse or touchscreen, any drag ends and the edge state clears, so a later
            // press starts a fresh drag.
            if (!TryGetPointerState(out bool isPressed, out Vector3 screenPosition))
            {
                _pointerWasPressed = false;
                _dragging = false;
                return;
            }

            // A press edge starts a drag, a held press moves it and a release edge ends it. If
            // BeginDrag could not map the point, _dragging stays false and the held press does
            // nothing until it is released and pressed again.
            if (isPressed && !_pointerWasPressed)
            {
                BeginDrag(screenPosition);
            }
            else if (isPressed && _dragging)
            {
                Drag(screenPosition);
            }
            else if (!isPressed && _pointerWasPressed)
            {
                _dragging = false;
            }

            _pointerWasPressed = isPressed;
        }

        private void UpdateAutoVerticalMotion()
        {
            if (_autoVerticalMotionPaused || !autoVerticalMoveEnabled || _entering || _dragging || spriteTransform == null)
            {
                return;
            }

            // Taking min and max keeps the band correct when the serialized bounds are swapped.
            float minY = Mathf.Min(minDragY, maxDragY);
            float maxY = Mathf.Max(minDragY, maxDragY);
            Vector3 currentPosition = spriteTransform.position;

            // The ease back into the band runs to completion before any up-and-down leg. It then
            // hands over to StartNextAutoTravel with the direction set in StartAutoMoveIntoRange.
            if (_autoMovingIntoRange)
            {
                _autoMoveIntoRangeTimer += Time.deltaTime;
                float normalized = autoMoveIntoRangeSeconds <= 0f
                    ? 1f
                    : Mathf.Clamp01(_autoMoveIntoRangeTimer / autoMoveIntoRangeSeconds);
                float moveCurved = autoMoveIntoRangeCurve != null ? autoMoveIntoRangeCurve.Evaluate(normalized) : normalized;
                spriteTransform.position = Vector3.LerpUnclamped(
                    _autoMoveIntoRangeStartPosition,
                    _autoMoveIntoRangeTargetPosition,
                    moveCurved);

                if (normalized >= 1f)
                {
                    _autoMovingIntoRange = false;
                    spriteTransform.position = _autoMoveIntoRangeTargetPosition;
                    StartNextAutoTravel(spriteTransform.position, minY, maxY);
                }

                return;
            }

            // Outside the band, the sprite first eases to the nearest bound: y -6 with a band of
            // -4.5 to 3.5 targets -4.5.
            if (currentPosition.y < minY || currentPosition.y > maxY)
            {
                float targetY = Mathf.Clamp(currentPosition.y, minY, maxY);
                StartAutoMoveIntoRange(currentPosition, targetY);
                return;
            }

            // After a drag or an into-range ease has cleared _autoTraveling, a new leg starts from
            // wherever the sprite now is.
            if (!_autoTraveling)
            {
                StartNextAutoTravel(currentPosition, minY, maxY);
            }

            UpdateAutoTravel(minY, maxY);
        }

        /// <summary>
        /// Chooses the next leg's end from _autoMoveDirection. If the sprite is already within
        /// 0.001 of that end, the direction flips once and the other end is tried. If both ends
        /// coincide, as when the band has almost no height, no leg is started.
        /// </summary>
        private void StartNextAutoTravel(Vector3 currentPosition, float minY, float maxY)
        {
            float targetY = _autoMoveDirection >= 0 ? maxY : GetValidAutoMinY(minY, maxY);

            if (Mathf.Abs(currentPosition.y - targetY) <= 0.001f)
            {
                _autoMoveDirection *= -1;
                if (_autoMoveDirection < 0)
                {
                    PickAutoMinY();
                }

                targetY = _autoMoveDirection >= 0 ? maxY : GetValidAutoMinY(minY, maxY);
                if (Mathf.Abs(currentPosition.y - targetY) <= 0.001f)
                {
                    return;
                }
            }

            StartAutoTravel(currentPosition, targetY);
        }

        /// <summary>
        /// Only the target's y changes, so x and z stay where the leg began.
        /// </summary>
        private void StartAutoTravel(Vector3 currentPosition, float targetY)
        {
            if (spriteTransform == null)
            {
                return;
            }

            _autoTraveling = true;
            _autoTravelTimer = 0f;
            _autoTravelStartPosition = currentPosition;
            _autoTravelTargetPosition = currentPosition;
            _autoTravelTargetPosition.y = targetY;
        }

        private void UpdateAutoTravel(float minY, float maxY)
        {
            // The direction is read from the leg itself, so up and down legs each use their own
            // duration and curve. Example: with autoMoveUpSeconds 1.2, normalized is 0.5 after 0.6
            // s of an upward leg.
            bool movingUp = _autoTravelTargetPosition.y >= _autoTravelStartPosition.y;
            float durationSeconds = movingUp ? autoMoveUpSeconds : autoMoveDownSeconds;
            AnimationCurve curve = movingUp ? autoMoveUpCurve : autoMoveDownCurve;

            _autoTravelTimer += Time.deltaTime;
            float normalized = durationSeconds <= 0f ? 1f : Mathf.Clamp01(_autoTravelTimer / durationSeconds);
            float curved = curve != null ? curve.Evaluate(normalized) : normalized;
            spriteTransform.position = Vector3.LerpUnclamped(
                _autoTravelStartPosition,
                _autoTravelTargetPosition,
                curved);

            if (normalized < 1f)
            {
                return;
            }

            // On arrival the sprite snaps to the end and the direction flips. A new lower turning
            // point is drawn when heading down, and the next leg starts at once.
            spriteTransform.position = _autoTravelTargetPosition;
            _autoTraveling = false;
            _autoMoveDirection *= -1;

            if (_autoMoveDirection < 0)
            {
                PickAutoMinY();
            }

            StartNextAutoTravel(spriteTransform.position, minY, maxY);
        }

        private void StartAutoMoveIntoRange(Vector3 currentPosition, float targetY)
        {
            _autoMovingIntoRange = true;
            _autoTraveling = false;
            _autoMoveIntoRangeTimer = 0f;
            _autoMoveIntoRangeStartPosition = currentPosition;
            _autoMoveIntoRangeTargetPosition = currentPosition;
            _autoMoveIntoRangeTargetPosition.y = targetY;
            // Sets the direction for after the ease: a target in the upper half of the band leads
            // down next, one in the lower half leads up. With a band of -4.5 to 3.5 the midpoint
            // is -0.5, so a clamp to 3.5 gives -1.
            _autoMoveDirection = targetY >= (minDragY + maxDragY) * 0.5f ? -1 : 1;
            PickAutoMinY();
        }

        /// <summary>
        /// Keeps the lower turning point inside the band and at least 0.001 below its top,
        /// otherwise falling back to the band's bottom. The fallback is stored so later calls
        /// agree.
        /// </summary>
        private float GetValidAutoMinY(float minY, float maxY)
        {
            float autoMinY = Mathf.Clamp(_currentAutoMinY, minY, maxY);
            if (autoMinY >= maxY - 0.001f)
            {
                autoMinY = minY;
                _currentAutoMinY = autoMinY;
            }

            return autoMinY;
        }

        /// <summary>
        /// Draws the lower turning point. It is the band's bottom when randomization is off or when
        /// the random range does not overlap the band below its top. Otherwise it is drawn with
        /// Random.Range from the overlap.
        /// </summary>
        private void PickAutoMinY()
        {
            float minY = Mathf.Min(minDragY, maxDragY);
            float maxY = Mathf.Max(minDragY, maxDragY);

            if (!randomizeAutoMinY)
            {
                _currentAutoMinY = minY;
                return;
            }

            float lower = Mathf.Min(autoRandomMinYLower, autoRandomMinYUpper);
            float upper = Mathf.Max(autoRandomMinYLower, autoRandomMinYUpper);
            float validLower = Mathf.Max(lower, minY);
            float validUpper = Mathf.Min(upper, maxY - 0.001f);
            if (validUpper <= validLower)
            {
                _currentAutoMinY = minY;
                return;
            }

            _currentAutoMinY = Random.Range(validLower, validUpper);
        }

        /// <summary>
        /// Re-resolves references, then caches the three parameters by id. A null model or
        /// parameter list leaves the cache as it is, and blank ids are skipped. An id that is not
        /// found stays null and is looked up again on the next call.
        /// </summary>
        private void ResolvePushParameter()
        {
            ResolveReferences();

            if (_resolvedPushParameterId != pushParameterId)
            {
                _resolvedPushParameterId = pushParameterId;
                _pushParameter = null;
            }

            if (_resolvedPushBodyAngleYParameterId != pushBodyAngleYParameterId)
            {
                _resolvedPushBodyAngleYParameterId = pushBodyAngleYParameterId;
                _pushBodyAngleYParameter = null;
            }

            if (_resolvedPushAngleYParameterId != pushAngleYParameterId)
            {
                _resolvedPushAngleYParameterId = pushAngleYParameterId;
                _pushAngleYParameter = null;
            }

            if (live2DModel == null || live2DModel.Parameters == null)
            {
                return;
            }

            if (_pushParameter == null && !string.IsNullOrWhiteSpace(pushParameterId))
            {
                _pushParameter = live2DModel.Parameters.FindById(pushParameterId);
            }

            if (_pushBodyAngleYParameter == null && !string.IsNullOrWhiteSpace(pushBodyAngleYParameterId))
            {
                _pushBodyAngleYParameter = live2DModel.Parameters.FindById(pushBodyAngleYParameterId);
            }

            if (_pushAngleYParameter == null && !string.IsNullOrWhiteSpace(pushAngleYParameterId))
            {
                _pushAngleYParameter = live2DModel.Parameters.FindById(pushAngleYParameterId);
            }
        }

        private void UpdatePushParameter()
        {
            if (spriteTransform == null)
            {
                return;
            }

            ResolvePushParameter();
            // With none of the three parameters found, no push state changes and nothing is
            // overridden.
            if (_pushParameter == null && _pushBodyAngleYParameter == null && _pushAngleYParameter == null)
            {
                return;
            }

            float maximumY = Mathf.Max(minDragY, maxDragY);
            float currentY = spriteTransform.position.y;
            // The sprite counts as rising only when it gained more than 0.0001 since the last
            // sample, so standing still at the top ends the push.
            bool isMovingUp = currentY > _lastPushSampleY + 0.0001f;
            // top01 is 0 at or below the start of the proximity zone and 1 at the band's top.
            // Example with the defaults: y 3.1 gives (3.1 - 2.7) / 0.8 = 0.5, so the first
            // parameter becomes 7.5, halfway from rest 0 to target 15.
            float top01 = Mathf.InverseLerp(maximumY - pushTopProximityDistance, maximumY, currentY);
            bool shouldApplyPush = isMovingUp && top01 > 0f;

            _currentPushTop01 = shouldApplyPush ? Mathf.Clamp01(top01) : 0f;
            _currentPushActive = shouldApplyPush;

            // A rising sample sets the values straight from top01 and cancels any return in
            // progress. The first non-rising sample after a rising one starts a return from the
            // values last applied.
            if (shouldApplyPush)
            {
                _pushReturning = false;
                _pushValue = Mathf.Lerp(pushRestValue, pushTargetValue, top01);
                _pushBodyAngleYValue = Mathf.Lerp(pushBodyAngleYRestValue, pushBodyAngleYTargetValue, top01);
                _pushAngleYValue = Mathf.Lerp(pushAngleYRestValue, pushAngleYTargetValue, top01);
            }
            else if (_wasPushActive && !_pushReturning)
            {
                StartPushReturn();
            }

            // The return eases all three values from their captured start values to rest over
            // pushReturnSeconds; a non-positive duration snaps them to rest in one frame.
            if (_pushReturning)
            {
                _pushReturnTimer += Time.deltaTime;
                float normalized = pushReturnSeconds <= 0f
                    ? 1f
                    : Mathf.Clamp01(_pushReturnTimer / pushReturnSeconds);
                float returnCurved = pushReturnCurve != null ? pushReturnCurve.Evaluate(normalized) : normalized;
                _pushValue = Mathf.LerpUnclamped(
                    _pushReturnStartValue,
                    pushRestValue,
                    returnCurved);
                _pushBodyAngleYValue = Mathf.LerpUnclamped(
                    _pushBodyAngleYReturnStartValue,
                    pushBodyAngleYRestValue,
                    returnCurved);
                _pushAngleYValue = Mathf.LerpUnclamped(
                    _pushAngleYReturnStartValue,
                    pushAngleYRestValue,
                    returnCurved);

                if (normalized >= 1f)
                {
                    _pushReturning = false;
                    _pushValue = pushRestValue;
                    _pushBodyAngleYValue = pushBodyAngleYRestValue;
                    _pushAngleYValue = pushAngleYRestValue;
                }
            }

            // The values are written every LateUpdate, including at rest, so the parameters stay
            // driven by this component while the mode is active.
            OverridePushValue(_pushParameter, _pushValue);
            OverridePushValue(_pushBodyAngleYParameter, _pushBodyAngleYValue);
            OverridePushValue(_pushAngleYParameter, _pushAngleYValue);

            _wasPushActive = shouldApplyPush;
            _lastPushSampleY = currentY;
        }

        private void StartPushReturn()
        {
            _pushReturning = true;
            _pushReturnTimer = 0f;
            _pushReturnStartValue = _pushValue;
            _pushBodyAngleYReturnStartValue = _pushBodyAngleYValue;
            _pushAngleYReturnStartValue = _pushAngleYValue;
        }

        /// <summary>
        /// Clamps the value into the parameter's own minimum and maximum before overriding it with
        /// weight 1.
        /// </summary>
        private static void OverridePushValue(CubismParameter parameter, float value)
        {
            if (parameter == null)
            {
                return;
            }

            parameter.OverrideValue(
                Mathf.Clamp(value, parameter.MinimumValue, parameter.MaximumValue), 1f);
        }

        /// <summary>
        /// The mouse takes precedence when present, and the primary touch is read only when there
        /// is no mouse. Screen positions arrive as 2D points, so z starts at 0 and TryGetWorldPoint
        /// fills it in.
        /// </summary>
        private static bool TryGetPointerState(out bool pressed, out Vector3 screenPosition)
        {
            if (Mouse.current != null)
            {
                pressed = Mouse.current.leftButton.isPressed;
                screenPosition = Mouse.current.position.ReadValue();
                return true;
            }

            if (Touchscreen.current != null)
            {
                TouchControl primaryTouch = Touchscreen.current.primaryTouch;
                pressed = primaryTouch.press.isPressed;
                screenPosition = primaryTouch.position.ReadValue();
                return true;
            }

            pressed = false;
            screenPosition = default;
            return false;
        }

        /// <summary>
        /// Records the pointer's world point and the sprite's position so Drag can move by the
        /// difference. It also stops automatic motion, so after release UpdateAutoVerticalMotion
        /// starts a new leg from the released position.
        /// </summary>
        private void BeginDrag(Vector3 screenPosition)
        {
            if (!TryGetWorldPoint(screenPosition, out _dragStartWorldPosition))
            {
                _dragging = false;
                return;
            }

            _dragStartPosition = spriteTransform.position;
            _dragging = true;
            _autoMovingIntoRange = false;
            _autoTraveling = false;
        }

        private void Drag(Vector3 screenPosition)
        {
            if (!TryGetWorldPoint(screenPosition, out Vector3 currentWorldPosition))
            {
                return;
            }

            // Moving by the pointer's offset from the press point keeps the sprite from jumping to
            // the pointer. Example: a press at world y 1, the pointer now at y 2 and a sprite that
            // began at y 0 put the sprite at y 1, which is then clamped to the band.
            Vector3 worldDelta = currentWorldPosition - _dragStartWorldPosition;
            Vector3 nextPosition = _dragStartPosition + (dragVerticalOnly
                ? new Vector3(0f, worldDelta.y, 0f)
                : worldDelta);
            nextPosition.y = Mathf.Clamp(
                nextPosition.y,
                Mathf.Min(minDragY, maxDragY),
                Mathf.Max(minDragY, maxDragY));
            spriteTransform.position = nextPosition;
        }

        private bool TryGetWorldPoint(Vector3 screenPosition, out Vector3 worldPosition)
        {
            ResolveReferences();

            if (targetCamera == null || spriteTransform == null)
            {
                worldPosition = default;
                return false;
            }

            // Setting z to the camera-to-sprite depth makes ScreenToWorldPoint return a point at
            // the sprite's distance. z is then replaced with the sprite's own z, so the returned
            // point lies at the sprite's depth.
            float distanceFromCamera = Mathf.Abs(targetCamera.transform.position.z - spriteTransform.position.z);
            screenPosition.z = distanceFromCamera;
            worldPosition = targetCamera.ScreenToWorldPoint(screenPosition);
            worldPosition.z = spriteTransform.position.z;
            return true;
        }
    }
}
