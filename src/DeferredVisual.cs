/*
 * Defers a callback by attaching a component to a new host object, which invokes it once in Start
 * and then destroys that host.
 */
using UnityEngine;

namespace RenteNix.Test;

internal sealed class DeferredVisual : MonoBehaviour
{
    private System.Action action;

    internal static void Run(Transform parent, System.Action action)
    {
        // When graphics are off, no host is made and the action never runs.
        if (!NetworkMagic.Graphics) return;
        var host = new GameObject("AncientRunes_DeferredVisual");
        // False keeps local coordinates, placing the host at the parent's origin.
        if (parent) host.transform.SetParent(parent, false);
        var runner = host.AddComponent<DeferredVisual>();
        runner.action = action;
    }

    private void Start()
    {
        // The finally block destroys the host even if the action throws, so each host runs once.
        try { action?.Invoke(); }
        catch (System.Exception e) { Plugin.instance.ErrorLog("DEFERRED_VISUAL_FAILED " + e); }
        finally { action = null; Destroy(gameObject); }
    }
}
