/*
 * One error panel: setText fills in its message and number, and DestroyThis closes it, or every
 * ErrorMessage-tagged object while left Shift is held.
 */
using TMPro;
using UnityEngine;
public class ErrorMessageHandler : MonoBehaviour
{
    public TextMeshProUGUI text;
    public TextMeshProUGUI indexText;
    void Start() {}

    void Update() {}

    public void DestroyThis()
    {
        if (Input.GetKey(KeyCode.LeftShift) == true)
        {
            GameObject[] allObjects = GameObject.FindGameObjectsWithTag("ErrorMessage");
            foreach (GameObject g in allObjects) Destroy(g); 
        }
        else
        {
            Destroy(this.gameObject);
        }
    }
    public void setText(string msg, int index)
    {
        this.text.text = msg;
        // ErrorHandler passes its child count just after adding this panel, so the newest panel
        // shows the number open.
        this.indexText.text = index.ToString();
    }
}
