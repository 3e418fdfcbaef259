/*
 * Queries the held movement keys: an int for left-right, and booleans for the up-down axis and
 * option.
 */
using UnityEngine;

public interface KeyboardDelegateMovement
{
    int isHoldingLeftRight();
    bool isHoldingUpDownAxis();
    bool isHoldingOption();
}
