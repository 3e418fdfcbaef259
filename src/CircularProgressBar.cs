/*
 * Animates a loading spinner: the image spins clockwise every frame while its fill amount grows
 * and shrinks between about 0.1 and 0.9.
 */
using UnityEngine;
using UnityEngine.UI;

public class CircularProgressBar : MonoBehaviour
{
    private Image targetImage;
    private float rotateSpeed = 2;
    private float incrementSpeed =  0.015f;
    private float rotaryPercent = 0.5f;
    private bool rotateIncrement = false;
    private float rotation;

    void Start()
    {
        targetImage = GetComponent<Image>();
    }

    // Update is called once per frame
    void Update()
    {
        // The fill shown here is the value from the previous frame's step.
        targetImage.fillAmount = rotaryPercent;

        RectTransform rotatedTransform = transform as RectTransform;

        if (rotation > 360)
            rotation -= 360;

        
        float rotateSpeedCW = rotateSpeed + 3;
        if (rotateIncrement)
        {
            rotaryPercent += incrementSpeed;
        }

        else
        {
            // The image spins 9 degrees per frame while the fill shrinks and 5 degrees per frame
            // while it grows.
            rotateSpeedCW = rotateSpeed + 7;
            rotaryPercent -= incrementSpeed;
        }

        rotatedTransform.Rotate(0, 0, rotateSpeedCW * -1);

        // Starting from 0.5, shrinking takes 27 frames to drop below 0.1, and growing then takes
        // 54 frames to pass 0.9; the steps are per frame, so the animation speed follows the frame
        // rate.
        if (rotaryPercent < 0.1f)
        {
            rotateIncrement = true;
        }

        if (rotaryPercent > 0.9f)
        {
            rotateIncrement = false;
        }
    }
}
