// Stand-in for Unity's post-processing stack v2, written for this project: the camera layer, volumes, profiles and resources.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessResources : ScriptableObject { }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public T AddSettings<T>() where T : PostProcessEffectSettings => (T)AddSettings(CreateInstance<T>());

        public PostProcessEffectSettings AddSettings(PostProcessEffectSettings effect)
        {
            if (effect == null) throw new ArgumentNullException(nameof(effect));
            foreach (var existing in settings)
                if (existing != null && existing.GetType() == effect.GetType())
                    throw new InvalidOperationException("Effect already exists in the stack");
            settings.Add(effect);
            return effect;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile sharedProfile;
        public bool isGlobal;
        public float weight = 1f;
        public float priority;
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public Transform volumeTrigger;
        public LayerMask volumeLayer;
        private PostProcessResources m_Resources;

        /// <summary>
        /// Only keeps a non-null resources object here; Unity's Init also sets up the layer's
        /// effect bundles.
        /// </summary>
        public void Init(PostProcessResources resources) { if (resources != null) m_Resources = resources; }
        // Rendering is not rebuilt, so there is no temporal history to start over.
        public void ResetHistory() { }
    }
}
