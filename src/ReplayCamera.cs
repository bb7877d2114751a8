/*
 * Drives a free-flying replay camera from mouse and key input each Tick. The camera can be pinned
 * to a followed transform or replaced by keyframed path playback. Follow mode stores the camera's
 * offset and view in the target's frame and reapplies them from the target's new pose at the start
 * of Tick. After the user's movement it captures them again, so the user can fly around a moving
 * target. Initialize must run first, since Tick does nothing until then; the cursor is locked
 * while looking, and the cursor state from before Initialize is restored on destroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RepoReplay;

/// <summary>
/// Detached replay camera. It first copies the source camera, then permits free
/// pan/tilt/roam/zoom without ever becoming the player's gameplay transform.
/// </summary>
public sealed class ReplayCamera : MonoBehaviour
{
    /// <summary>
    /// Backing field; SetFollowTarget clears it directly, without the setter.
    /// </summary>
    bool pathEnabled;
    public Camera Camera { get; private set; }
    public bool PathEnabled
    {
        get => pathEnabled;
        // Enabling a path ends following first; disabling leaves follow state alone.
        set { if (value) StopFollowing(); pathEnabled = value; }
    }
    public Transform FollowTarget { get; private set; }
    public int FollowEntityId { get; private set; }
    public string FollowName { get; private set; } = "";
    /// <summary>
    /// Keyed on the entity id, not the transform: an id of 0 means not following, and following
    /// persists while the target is temporarily unavailable.
    /// </summary>
    public bool IsFollowing => FollowEntityId != 0;
    /// <summary>
    /// Cleared by RetargetFollow(null); the last FollowTarget is kept, so following resumes once a
    /// replacement is supplied.
    /// </summary>
    bool followTargetPresent = true;
    public bool FollowAvailable => followTargetPresent && FollowTarget != null && FollowTarget.gameObject.activeInHierarchy;
    /// <summary>
    /// Target rotation at the last ApplyFollow; the next call compares against it to turn velocity
    /// and lookGoal with the target.
    /// </summary>
    Quaternion anchorRotation = Quaternion.identity;
    /// <summary>
    /// Camera rotation expressed in FollowFrame, so the view turns with the target when
    /// FollowRotation is on.
    /// </summary>
    Quaternion followView = Quaternion.identity;
    /// <summary>
    /// World-space rotation the camera eases toward while looking in follow mode; reset to the
    /// current rotation whenever follow state changes.
    /// </summary>
    Quaternion lookGoal = Quaternion.identity;
    /// <summary>
    /// Identity when rotation following is off, so offsets are plain world vectors and only the
    /// target's position is tracked.
    /// </summary>
    Quaternion FollowFrame => followRotation ? anchorRotation : Quaternion.identity;
    public bool FollowRotation
    {
        get => followRotation;
        set
        {
            if (value == followRotation) return;
            // Move to the target's current pose under the old frame first, then re-express offset
            // and view in the new frame, so switching mode does not make the camera jump.
            ApplyFollow();
            followRotation = value; CaptureFollowOffset(); velocity = Vector3.zero;
            lookGoal = transform.rotation; SyncAngles();
        }
    }

    /// <summary>
    /// Starts following from wherever the camera is now: the present relative pose becomes the kept
    /// offset. If the target is inactive, the first ApplyFollow that finds it available captures
    /// the anchor instead.
    /// </summary>
    public void SetFollowTarget(Transform target, string label, int entityId)
    {
        if (target == null) { StopFollowing(); return; }
        pathEnabled = false; EndLook(); velocity = Vector3.zero;
        followTargetPresent = true;
        FollowTarget = target; FollowEntityId = entityId;
        FollowName = label ?? target.name;
        hasFollowAnchor = false;
        if (FollowAvailable)
        {
            anchorPosition = target.position; anchorRotation = target.rotation; hasFollowAnchor = true;
            CaptureFollowOffset();
        }
        lookGoal = transform.rotation; SyncAngles();
    }

    /// <summary>
    /// Swaps in a replacement transform for the same entity without resetting anchor or offset;
    /// null only marks the target absent, pausing ApplyFollow while IsFollowing stays true.
    /// </summary>
    internal void RetargetFollow(Transform target)
    {
        followTargetPresent = target != null;
        if (target != null) FollowTarget = target;
    }

    public void StopFollowing()
    {
        FollowTarget = null; FollowEntityId = 0; FollowName = ""; hasFollowAnchor = false;
        velocity = Vector3.zero; lookGoal = transform.rotation; SyncAngles();
    }

    /// <summary>
    /// With rotation following off, an anchor at (0,0,0) and the camera at (0,2,-5) give an offset
    /// of (0,2,-5).
    /// </summary>
    void CaptureFollowOffset()
    {
        if (!hasFollowAnchor) return;
        var inverse = Quaternion.Inverse(FollowFrame);
        followOffset = inverse * (transform.position - anchorPosition);
        followView = inverse * transform.rotation;
    }

    /// <summary>
    /// The first call after acquiring a target only records the anchor and leaves the camera in
    /// place. Later calls place the camera at the stored offset and view, and rotate velocity and
    /// lookGoal by the frame change so ongoing motion and looking turn with the target.
    /// </summary>
    void ApplyFollow()
    {
        if (FollowTarget == null) return;
        if (!FollowAvailable) return;
        var before = FollowFrame;
        anchorPosition = FollowTarget.position; anchorRotation = FollowTarget.rotation;
        if (!hasFollowAnchor)
        {
            hasFollowAnchor = true;
            CaptureFollowOffset();
            lookGoal = transform.rotation;
            return;
        }
        var after = FollowFrame;
        var delta = after * Quaternion.Inverse(before);
        transform.SetPositionAndRotation(anchorPosition + after * followOffset, after * followView);
        velocity = delta * velocity;
        if (looking) lookGoal = delta * lookGoal;
    }
    /// <summary>
    /// Kept sorted by time with no two keys within 1 ms of each other, which EvaluatePath's segment
    /// search relies on.
    /// </summary>
    public List<CameraKeyframe> Keyframes { get; } = new();
    float speed = 8f;
    bool hasFollowAnchor, followRotation;
    Vector3 anchorPosition, followOffset;
    bool initialized, looking, oldCursorVisible;
    CursorLockMode oldCursorLock;
    float yaw, pitch;
    Vector3 velocity;

    public float Speed
    {
        get => speed;
        // Non-finite values are ignored; others are clamped to 0.25–100 units per second.
        set { if (Finite(value)) speed = Mathf.Clamp(value, 0.25f, 100f); }
    }
    public float Fov
    {
        // Reports 60 before a camera exists; the setter ignores NaN or infinity and clamps to
        // 15–120 degrees.
        get => Camera != null ? Camera.fieldOfView : 60f;
        set { if (Camera != null && Finite(value)) Camera.fieldOfView = Mathf.Clamp(value, 15f, 120f); }
    }

    /// <summary>
    /// May be called again to copy another source; the cursor state restored in OnDestroy is saved
    /// only on the first call.
    /// </summary>
    public void Initialize(Camera source)
    {
        if (!initialized)
        {
            oldCursorVisible = Cursor.visible;
            oldCursorLock = Cursor.lockState;
            initialized = true;
        }
        Camera = GetComponent<Camera>();
        if (Camera == null) Camera = gameObject.AddComponent<Camera>();
        if (source != null && source != Camera)
        {
            Camera.CopyFrom(source);
            transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            // Depth 100 above the source makes this view draw after it and cover it.
            Camera.depth = source.depth + 100f;
        }
        // Never mirror the gameplay head/eye render chain. A detached clone must keep drawing
        // even when the player's camera setup changes or disables eye rendering.
        Camera.stereoTargetEye = StereoTargetEyeMask.None;
        // Render to the screen even if the source camera drew into a texture.
        Camera.targetTexture = null;
        Camera.enabled = true;
        Camera.nearClipPlane = 0.03f;
        Camera.farClipPlane = Mathf.Max(Camera.farClipPlane, 1000f);
        SyncAngles();
        velocity = Vector3.zero;
    }

    /// <summary>
    /// Order per frame: follow, then the blocked-input and path-playback exits, then mouse look,
    /// keyboard flight and wheel adjustment. time is the replay time used by the path.
    /// </summary>
    public void Tick(float time, bool uiVisible, bool playing)
    {
        if (!initialized || Camera == null) return;
        // Runs before the early exits so the camera keeps tracking the target even while input is
        // blocked.
        ApplyFollow();
        ReplayBindings bindings = Plugin.Instance?.Bindings;
        if (bindings != null && bindings.InputBlocked)
        {
            EndLook();
            velocity = Vector3.zero;
            return;
        }
        if (PathEnabled && playing && Keyframes.Count > 0)
        {
            EndLook();
            EvaluatePath(time);
            return;
        }
        // Unscaled so flight works while the game is paused; capped at 0.1 s so one slow frame
        // cannot fling the camera.
        float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
        bool wantsLook = Application.isFocused && Held(bindings, ReplayAction.Look, KeyCode.Mouse1);
        if (wantsLook && !looking)
        {
            looking = true;
            // Entering look mode seeds both look schemes from the current rotation so the view
            // does not snap.
            lookGoal = transform.rotation;
            SyncAngles();
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
        else if (!wantsLook) EndLook();

        if (looking)
        {
            if (IsFollowing)
            {
                var frame = FollowFrame;
                // Yaw turns about the follow frame's up axis (multiplied on the left) and pitch
                // about the camera's own right axis (on the right), so looking stays level
                // relative to a rotating target.
                lookGoal = Quaternion.AngleAxis(Input.GetAxisRaw("Mouse X") * 2f, frame * Vector3.up) * lookGoal;
                lookGoal *= Quaternion.AngleAxis(-Input.GetAxisRaw("Mouse Y") * 2f, Vector3.right);
                // Frame-rate independent smoothing: at 60 fps, 1 - e^-0.3 ≈ 0.26 of the remaining
                // angle is covered per frame.
                transform.rotation = Quaternion.Slerp(transform.rotation, lookGoal, 1f - Mathf.Exp(-18f * dt));
            }
            else
            {
                yaw += Input.GetAxisRaw("Mouse X") * 2f;
                // Pitch stops just short of ±90 degrees to avoid the Euler flip at the poles.
                pitch = Mathf.Clamp(pitch - Input.GetAxisRaw("Mouse Y") * 2f, -89.8f, 89.8f);
                var goal = Quaternion.Euler(pitch, yaw, 0f);
                transform.rotation = Quaternion.Slerp(transform.rotation, goal, 1f - Mathf.Exp(-18f * dt));
            }
        }

        Vector3 direction = Vector3.zero;
        // keyboardControl 0 means no IMGUI control holds keyboard focus, so typing in a HUD field
        // does not fly the camera; while looking, keys always count.
        bool keyboardAllowed = Application.isFocused && (looking || GUIUtility.keyboardControl == 0);
        if (keyboardAllowed)
        {
            if (Held(bindings, ReplayAction.Forward, KeyCode.W)) direction += transform.forward;
            if (Held(bindings, ReplayAction.Backward, KeyCode.S)) direction -= transform.forward;
            if (Held(bindings, ReplayAction.Right, KeyCode.D)) direction += transform.right;
            if (Held(bindings, ReplayAction.Left, KeyCode.A)) direction -= transform.right;
            // Rising only works in look mode because Up and PlayPause share Space by default.
            if (looking && Held(bindings, ReplayAction.Up, KeyCode.Space)) direction += Vector3.up;
            if (Held(bindings, ReplayAction.Down, KeyCode.LeftControl)) direction -= Vector3.up;
        }
        float motionMultiplier = keyboardAllowed && Held(bindings, ReplayAction.Fast, KeyCode.LeftShift) ? 4f : 1f;
        // Normalize only lengths above 1 so diagonals are not faster: W+D has length √2 and
        // becomes 1. At default speed 8 with Fast held, the target velocity is 32 units per
        // second.
        Vector3 desired = direction.sqrMagnitude > 1f ? direction.normalized : direction;
        desired *= Speed * motionMultiplier;
        // About 15% of the gap to the target velocity is closed per frame at 60 fps.
        velocity = Vector3.Lerp(velocity, desired, 1f - Mathf.Exp(-10f * dt));
        transform.position += velocity * dt;
        // Store the offset again after user movement so the next ApplyFollow keeps the new
        // relative position.
        CaptureFollowOffset();
        // Do not let controls meant for the HUD also move the replay camera behind it.
        if (Application.isFocused && (looking || !uiVisible))
        {
            float wheel = Input.mouseScrollDelta.y;
            // One wheel notch up narrows FOV by 2 degrees, or multiplies speed by 1.15 (8 becomes
            // 9.2); both setters clamp.
            if (Held(bindings, ReplayAction.FovModifier, KeyCode.LeftAlt)) Fov -= wheel * 2f;
            else Speed *= Mathf.Pow(1.15f, wheel);
        }
    }

    /// <summary>
    /// Without bindings, fixed fallback keys are read; Mouse1 is read as mouse button 1.
    /// </summary>
    static bool Held(ReplayBindings bindings, ReplayAction action, KeyCode fallback)
        => bindings != null ? bindings.IsHeld(action) : fallback == KeyCode.Mouse1 ? Input.GetMouseButton(1)
                           : Input.GetKey(fallback);

    /// <summary>
    /// Records the current pose and FOV at time; a key within 1 ms is replaced, so adding at 1.0005
    /// replaces the key at 1.0.
    /// </summary>
    public void AddKeyframe(float time)
    {
        if (Camera == null || !Finite(time) || time < 0) return;
        var frame = new CameraKeyframe
        {
            Time = time,
            Position = ToData(transform.position),
            Rotation = ToData(transform.rotation),
            Fov = Fov
        };
        Keyframes.RemoveAll(k => Mathf.Abs(k.Time - time) < 0.001f);
        Keyframes.Add(frame);
        Keyframes.Sort((a, b) => a.Time.CompareTo(b.Time));
    }

    public void RemoveKeyframe(int index)
    {
        if (index >= 0 && index < Keyframes.Count) Keyframes.RemoveAt(index);
    }

    /// <summary>
    /// Drops entries that are null, negative in time or non-finite, clamps FOV, and lets a later
    /// entry within 1 ms of an earlier one win.
    /// </summary>
    public void SetKeyframes(IEnumerable<CameraKeyframe> frames)
    {
        Keyframes.Clear();
        if (frames == null) return;
        foreach (var source in frames)
        {
            if (source == null || !Finite(source.Time) || source.Time < 0 || !Finite(source.Fov) ||
                !Finite(source.Position) || !Finite(source.Rotation)) continue;
            var copy = new CameraKeyframe
            {
                Time = source.Time, Position = source.Position, Rotation = source.Rotation,
                Fov = Mathf.Clamp(source.Fov, 15f, 120f)
            };
            Keyframes.RemoveAll(previous => Mathf.Abs(previous.Time - copy.Time) < 0.001f);
            Keyframes.Add(copy);
        }
        Keyframes.Sort((a, b) => a.Time.CompareTo(b.Time));
    }

    /// <summary>
    /// Times before the first key or after the last hold that end pose. Otherwise a is the last key
    /// whose successor is still before time: keys at 0, 2, 5 and time 3 give a = 1 and t = (3 - 2)
    /// / 3 ≈ 0.33.
    /// </summary>
    public void EvaluatePath(float time)
    {
        if (Camera == null || Keyframes.Count == 0 || !Finite(time)) return;
        StopFollowing();
        if (Keyframes.Count == 1 || time <= Keyframes[0].Time) { Apply(Keyframes[0]); return; }
        int last = Keyframes.Count - 1;
        if (time >= Keyframes[last].Time) { Apply(Keyframes[last]); return; }
        int a = 0;
        while (a + 1 < last && Keyframes[a + 1].Time < time) a++;
        var ka = Keyframes[a]; var kb = Keyframes[a + 1];
        float span = kb.Time - ka.Time;
        // A near-zero span yields t = 0 rather than dividing by almost nothing.
        float t = span > 0.00001f ? Mathf.Clamp01((time - ka.Time) / span) : 0f;

        // Catmull-Rom position with clamped endpoints. Rotation intentionally uses Slerp, not
        // componentwise interpolation, so animation cannot pass through non-rigid poses.
        Vector3 p0 = FromData(Keyframes[Mathf.Max(0, a - 1)].Position), p1 = FromData(ka.Position);
        // At the ends the missing neighbour repeats the segment endpoint; the uniform spline
        // passes through p1 at t = 0 and p2 at t = 1, ignoring key spacing.
        Vector3 p2 = FromData(kb.Position), p3 = FromData(Keyframes[Mathf.Min(last, a + 2)].Position);
        float t2 = t * t, t3 = t2 * t;
        Vector3 pos = 0.5f * ((2f * p1) + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
                              (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        transform.SetPositionAndRotation(pos, Quaternion.Slerp(FromData(ka.Rotation), FromData(kb.Rotation), t));
        Fov = Mathf.Lerp(ka.Fov, kb.Fov, t);
        velocity = Vector3.zero;
        // Keep yaw and pitch in step with the applied pose so free look resumes from it.
        SyncAngles();
    }

    void Apply(CameraKeyframe frame)
    {
        transform.SetPositionAndRotation(FromData(frame.Position), FromData(frame.Rotation));
        Fov = frame.Fov;
        velocity = Vector3.zero;
        SyncAngles();
    }

    /// <summary>
    /// eulerAngles gives pitch in 0–360, so values above 180 are shifted negative to fit the ±89.8
    /// clamp: 350 becomes -10.
    /// </summary>
    void SyncAngles()
    {
        var euler = transform.rotation.eulerAngles;
        yaw = euler.y; pitch = euler.x > 180f ? euler.x - 360f : euler.x;
    }

    /// <summary>
    /// Unlocks and shows the cursor; the state saved in Initialize is restored only in OnDestroy.
    /// </summary>
    void EndLook()
    {
        if (!looking) return;
        looking = false;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>
    /// Disabling in the middle of a look must not leave the cursor locked.
    /// </summary>
    void OnDisable() => EndLook();
    void OnDestroy()
    {
        if (!initialized) return;
        Cursor.lockState = oldCursorLock;
        Cursor.visible = oldCursorVisible;
    }

    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    static bool Finite(Vec3 value) => Finite(value.X) && Finite(value.Y) && Finite(value.Z);
    static bool Finite(Quat value) => Finite(value.X) && Finite(value.Y) && Finite(value.Z) && Finite(value.W);
    static Vec3 ToData(Vector3 v) => new() { X = v.x, Y = v.y, Z = v.z };
    static Quat ToData(Quaternion q) => new() { X = q.x, Y = q.y, Z = q.z, W = q.w };
    static Vector3 FromData(Vec3 v) => new(v.X, v.Y, v.Z);
    static Quaternion FromData(Quat q)
    {
        // Defensive decode: old/manual JSON can contain arbitrary values. A zero quaternion would
        // otherwise produce all-NaN Unity geometry after normalization.
        var rotation = new Quaternion(q.X, q.Y, q.Z, q.W);
        return q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W <= 0.000001f ? Quaternion.identity : rotation.normalized;
    }
}
