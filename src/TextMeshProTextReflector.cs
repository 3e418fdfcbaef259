/*
 * Every frame, copies the source label's text into the TextMeshPro label on this same object, so
 * the two labels show the same text.
 */
using UnityEngine;

using TMPro;

public class TextMeshProTextReflector : MonoBehaviour
{
    public TextMeshProUGUI sourceText;

    TextMeshProUGUI destText;

    void Awake()
    {
        destText = GetComponent<TextMeshProUGUI>();
    }

    void Update()
    {
        destText.text = sourceText.text;
    }
}
