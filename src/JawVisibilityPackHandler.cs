/*
 * Highlights exactly the handler at index and unhighlights the rest; an out-of-range index, such
 * as -1, unhighlights all.
 */
using System.Collections.Generic;
using UnityEngine;

public class JawVisibilityPackHandler : MonoBehaviour
{
    public List<JawVisibilityHandler> handlers;

    public void setHandlerActive(int index)
    {
        for (int i = 0; i < handlers.Count; i++)
        {
            if (i == index)
            {
                handlers[i].setAsActive();
            } else
            {
                handlers[i].setAsInactive();
            }
        }
    }
}
