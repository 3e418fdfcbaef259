/*
 * Three collision levels in the order None, Warning and Severe, with the values 0 to 2.
 */
using UnityEngine;

public enum CollisionSeverity
{
    None, Warning, Severe
}
