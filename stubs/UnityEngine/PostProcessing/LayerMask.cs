// Stand-in for the Unity engine, written for this project: LayerMask, the layer bit mask a post-processing layer filters volumes with.
namespace UnityEngine
{
    public struct LayerMask
    {
        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator LayerMask(int mask) => new LayerMask { m_Mask = mask };
    }
}
