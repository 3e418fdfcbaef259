/*
 * MonoBehaviour whose Start and Update hooks are both empty.
 */
using UnityEngine;
using TMPro;
using g3;
using UnityEngine.UI;

public class RotatePointVisualizer : MonoBehaviour
{
    void Start()
    {
    }

    void Update()
    {
   
    }
}
