/*
 * Runs coroutines on one hidden component that is created on first use and kept across scene
 * loads.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FrailtyMedical;

/// <summary>Coroutine host that lives on across scene changes.</summary>
internal sealed class Runner : MonoBehaviour
{
    private static Runner instance;

    internal static Coroutine Run(IEnumerator routine)
    {
        // Recreated if Unity destroyed it, since a destroyed component compares equal to null.
        if (instance == null)
        {
            var go = new GameObject("FrailtyMedical.Runner");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Runner>();
        }
        return instance.StartCoroutine(routine);
    }
}
