using System;
using UnityEngine;
using TMPro;

public class OkAlertController: MonoBehaviour
{

    public TMP_Text titleText;
    public TMP_Text subtitleText;

    private Action okACallback;

    public void setAlertVisible(string title, string message, Action okACallback){
        this.titleText.text = title;
        this.subtitleText.text = message;
        this.okACallback = okACallback;

        gameObject.SetActive(true);
    }

    /// <summary>
    /// Runs the callback before hiding, so the callback can show another alert that then gets
    /// hidden.
    /// </summary>
    public void okTapped(){
        if (okACallback != null){
            okACallback();
        }

        gameObject.SetActive(false);
        
    }


}
