// Stand-in for the Unity engine, written for this project: LineRenderer (positions, widths and colours stored) and curve evaluation shared by the effects.
using System;

namespace UnityEngine
{
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        Keyframe[] widthKeys = { new Keyframe(0f, 1f) };

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public AnimationCurve widthCurve
        {
            get => new AnimationCurve((Keyframe[])widthKeys.Clone());
            set => widthKeys = value == null || value.keys.Length == 0 ? new[] { new Keyframe(0f, 1f) } : value.keys;
        }
        public float startWidth { get => Curves.Evaluate(widthKeys, 0f) * widthMultiplier; set => SetWidths(value, endWidth); }
        public float endWidth { get => Curves.Evaluate(widthKeys, 1f) * widthMultiplier; set => SetWidths(startWidth, value); }
        void SetWidths(float start, float end)
        {
            float scale = widthMultiplier == 0f ? 1f : widthMultiplier;
            if (widthMultiplier == 0f) widthMultiplier = 1f;
            float a = start / scale, b = end / scale;
            widthKeys = new[] { new Keyframe(0f, a, b - a, b - a), new Keyframe(1f, b, b - a, b - a) };
        }

        public int positionCount
        {
            get => points.Length;
            set { if (value < 0) value = 0; Array.Resize(ref points, value); }
        }
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions)
        {
            int count = Math.Min(positions.Length, points.Length);
            Array.Copy(positions, points, count);
        }
        public int GetPositions(Vector3[] positions)
        {
            int count = Math.Min(positions.Length, points.Length);
            Array.Copy(points, positions, count);
            return count;
        }
    }

    internal static class Curves
    {
        // Hermite evaluation between keys, clamped outside the key range, as AnimationCurve does.
        internal static float Evaluate(Keyframe[] keys, float time)
        {
            if (keys == null || keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            Keyframe last = keys[keys.Length - 1];
            if (time >= last.time) return last.value;
            int i = 1;
            while (keys[i].time < time) i++;
            Keyframe a = keys[i - 1], b = keys[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            // Keyframe weights are not read: every segment is a plain cubic Hermite, so keys with
            // Unity's weighted tangents evaluate differently here.
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent
                + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
    }
}
