/*
 * Pairs a root transform with its EntityKind as a small value type, and the constructor sets both
 * fields together.
 */
using System.IO.Compression;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoReplay
{
    internal struct TrackedCandidate
    {
        public Transform Root;
        public EntityKind Kind;

        public TrackedCandidate(Transform root, EntityKind kind)
        {
            Root = root;
            Kind = kind;
        }
    }
}
