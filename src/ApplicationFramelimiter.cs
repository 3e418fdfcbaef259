/*
 * Sets the target frame rate once at startup, 60 in the editor and 120 in builds, and drops stack
 * traces from plain log messages.
 */
using UnityEngine;
using UnityEngine.UI;


public class ApplicationFramelimiter : MonoBehaviour
{
   

    private void Start()
    {
        if (Application.isEditor)
        {
            Application.targetFrameRate = 60;
            
        }
        else
        {
           
            Application.targetFrameRate = 120;
        }

        Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
    }

    private void Update()
    {
    }
}
