/*
 * Only holds references to one file row's name label, its load button and its save button; it has
 * no behavior of its own.
 */
using UnityEngine;

using TMPro;

using Lean.Gui;

public class VisFileItemHandler : MonoBehaviour
{
    public TextMeshProUGUI fileNameLabel;

    public LeanButton loadButton;

    public LeanButton fillSaveButton;
}
