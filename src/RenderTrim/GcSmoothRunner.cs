using System.Collections;
using System.Runtime;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace RenderTrim
{
    // Drives GcSmooth's per-frame hooks: start of frame (Update), end of
    // frame logic (LateUpdate) and end of rendering (end-of-frame coroutine).
    internal sealed class GcSmoothRunner : MonoBehaviour
    {
        /// <summary>
        /// One cached instance is yielded every frame, so no new wait object is allocated per
        /// frame.
        /// </summary>
        static readonly WaitForEndOfFrame eof = new WaitForEndOfFrame();
        void Update() { GcSmooth.FrameStart(); }
        void LateUpdate() { GcSmooth.FrameEnd(); }
        void OnEnable() { StartCoroutine(EndOfFrame()); }
        IEnumerator EndOfFrame()
        {
            while (true)
            {
                // Resumes after rendering, so RenderEnd follows LateUpdate's FrameEnd within the
                // same frame.
                yield return eof;
                GcSmooth.RenderEnd();   // just before a frame is presented
            }
        }
    }
}
