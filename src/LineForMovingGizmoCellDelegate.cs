/*
 * A callback that tells a listener which cell object and index were selected.
 */
using UnityEngine;

public interface LineForMovingGizmoCellDelegate
{
    void cellSelected(GameObject self, int index);
}
