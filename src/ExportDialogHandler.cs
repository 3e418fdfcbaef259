/*
 * Shows export progress: setProgress turns a current/sum count into a fraction, prints it as a
 * rounded percent and passes it to the bar.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ExportDialogHandler : MonoBehaviour
{
    
    public ImageAsProgressBar progressBar;

    public TextMeshProUGUI progressText;

    public TextMeshProUGUI titleText;

    public Image exportMethodImage;

    public void setProgress(int sum, int current)
    {
        // For example, current 1 of sum 3 gives 0.333, shown as 33%.
        float prog = ((float) current / (float) sum);
        progressText.text = (Mathf.RoundToInt(prog * 100)).ToString() + "%";
        progressBar.setProgress(prog);
    }

    public void setTitle(string title)
    {
        titleText.text = title;
    }
}
