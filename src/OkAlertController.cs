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
    /// Hides before running the callback, so an alert that the callback shows stays on screen.
    /// </summary>
    public void okTapped(){
        gameObject.SetActive(false);

        if (okACallback != null){
            okACallback();
        }
        
    }


}
