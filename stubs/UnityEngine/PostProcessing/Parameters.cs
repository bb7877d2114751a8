// Stand-in for Unity's post-processing stack v2, written for this project: effect parameters with their override flag.
using System;

namespace UnityEngine.Rendering.PostProcessing
{
    [Serializable]
    public abstract class ParameterOverride
    {
        public bool overrideState;
    }

    [Serializable]
    public class ParameterOverride<T> : ParameterOverride
    {
        public T value;
        public ParameterOverride() : this(default, false) { }
        public ParameterOverride(T value, bool overrideState) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    /// <summary>
    /// Unlike the post-processing stack's parameters, these have no Interp to blend values between
    /// volumes.
    /// </summary>
    [Serializable] public sealed class FloatParameter : ParameterOverride<float> { }
    [Serializable] public sealed class BoolParameter : ParameterOverride<bool> { }
    [Serializable] public sealed class ColorParameter : ParameterOverride<Color> { }
    [Serializable] public sealed class Vector4Parameter : ParameterOverride<Vector4> { }
    [Serializable] public sealed class TonemapperParameter : ParameterOverride<Tonemapper> { }

    public enum Tonemapper { None, Neutral, ACES, Custom }
}
