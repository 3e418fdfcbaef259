/*
 * Extension method that calls Destroy on every direct child of a GameObject; Unity removes them
 * only at the end of the frame.
 */
using UnityEngine;

public static class GameObjectMethods
{
    public static void removeAllChildren(this GameObject go)
    {
        foreach (Transform child in go.transform)
        {
            UnityEngine.Object.Destroy(child.gameObject);
        }
    }
}
